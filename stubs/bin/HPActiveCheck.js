#!/bin/sh
# Stands in for the active check script and its server, neither of which can be had. It runs in
# ROOT/ActiveCheck and appends its arguments to ROOT/stand-in.log. What the real script writes
# (AssetAgent/issueresult2.xml, AssetAgent/issueresultmobile.xml) and downloads
# (ActiveCheck/Resources/guid.zip, ActiveCheck/Resources/<lang>/hcsolutions.zip) is put in place
# by the user or a test.
ROOT=$(dirname "$(pwd)")
echo "HPActiveCheck.js $*" >> "$ROOT/stand-in.log"
