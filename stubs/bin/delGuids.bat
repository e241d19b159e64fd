#!/bin/sh
# Stands in for delGuids.bat, installed with the product: removes the old guid definitions and
# scripts from its working folder (HealthCheck/guid), itself excepted.
for f in *; do
    if [ -f "$f" ] && [ "$f" != delGuids.bat ]; then
        rm -f "$f"
    fi
done
