using System;

namespace CallaVio
{
    /// <summary>
    /// The remote object that ASLService serves at ipc://HPASLService/ActiveSupportLibrary. Each
    /// call creates its own AssetAgent or activeCheck (SingleCall).
    /// </summary>
    public class ActiveSupportLibrary : MarshalByRefObject
    {
        public void runAssetAgent(bool isLimited)
        {
            new AssetAgent().runAssetAgent(isLimited);
        }

        public csSettings getXmlFields()
        {
            return new AssetAgent().getXmlFields();
        }

        public void runActiveCheck()
        {
            new activeCheck().runActiveCheck();
        }

        public bool isSysInfoRunning()
        {
            return new activeCheck().isSysInfoRunning();
        }
    }
}
