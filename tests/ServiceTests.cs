/*
 * Starts the service through start.sh on a fresh root, reaches it over the IPC channel and checks
 * the fields getXmlFields reads from that root's hpasset.xml. It then checks that a second service
 * fails to start. The other test calls getXmlFields in-process to show how the Model value is cut
 * down to strMfgSku.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Xunit;

namespace CallaVio.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedServiceAnswersGetXmlFieldsOverIpc()
        {
            String root = Layout.NewRoot();
            // The serial is the root's unique folder name, so a match proves the answer came from
            // this service's files.
            String serial = Path.GetFileName(root);
            Directory.CreateDirectory(root + "/AssetAgent");
            File.WriteAllText(root + "/AssetAgent/hpasset.xml", Layout.Cim("Win32_ComputerSystemProduct/IdentifyingNumber/" + serial, "Win32_ComputerSystem/Model/Desk (XY12)"));
            System.Diagnostics.Process service = Layout.Start(Layout.Repo + "/stubs/start.sh", root);
            try
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                ActiveSupportLibrary asl = (ActiveSupportLibrary)Activator.GetObject(typeof(ActiveSupportLibrary), "ipc://HPASLService/ActiveSupportLibrary");
                csSettings fields = null;
                // The service takes time to start listening; each RemotingException waits a
                // second, for up to 120 tries.
                for (int i = 0; fields == null; i++)
                {
                    try
                    {
                        fields = asl.getXmlFields();
                    }
                    catch (RemotingException)
                    {
                        Assert.True(i < 120, "the service did not answer");
                        Thread.Sleep(1000);
                    }
                }
                Assert.Equal(serial, fields.strSerial);
                // The part of Desk (XY12) in parentheses becomes the SKU.
                Assert.Equal("XY12", fields.strMfgSku);
                Assert.Equal("Ok", fields.strStatus);

                //A second service can't listen on the port name, so it does not run
                System.Diagnostics.Process second = Layout.Start(Layout.Repo + "/stubs/start.sh", Layout.NewRoot());
                // A second service must exit on its own within 30 seconds with a non-zero code. If
                // it is still running it is killed first, so the test leaves nothing behind.
                bool exited = second.WaitForExit(30000);
                if (!exited)
                {
                    second.Kill();
                }
                Assert.True(exited, "a second service runs without its channel");
                Assert.NotEqual(0, second.ExitCode);
            }
            finally
            {
                // service.lock holds the id of the process to stop; when the file is absent, the
                // started process is killed instead.
                if (File.Exists(root + "/service.lock"))
                {
                    Layout.Run("kill", File.ReadAllText(root + "/service.lock").Trim());
                }
                else
                {
                    service.Kill();
                }
                Assert.True(service.WaitForExit(30000));
            }
        }

        [Fact]
        public void GetXmlFieldsReducesTheModel()
        {
            String file = Layout.Root + "/AssetAgent/hpasset.xml";
            // Pairs of Model and expected SKU: Model (ABC123) gives ABC123, Pro 1234 AB1#XYZ gives
            // AB1#XYZ, and Plain 1234 stays whole.
            String[] models = { "Model (ABC123)", "ABC123", "Pro 1234 AB1#XYZ", "AB1#XYZ", "Plain 1234", "Plain 1234" };
            for (int i = 0; i < models.Length; i += 2)
            {
                File.WriteAllText(file, Layout.Cim("Win32_ComputerSystemProduct/IdentifyingNumber/CZC0002", "Win32_ComputerSystem/Model/" + models[i]));
                Assert.Equal(models[i + 1], new ActiveSupportLibrary().getXmlFields().strMfgSku);
            }

            // Without a Win32_ComputerSystem Model, the call throws.
            File.WriteAllText(file, Layout.Cim("Win32_ComputerSystemProduct/IdentifyingNumber/CZC0002"));
            Assert.ThrowsAny<Exception>(() => new ActiveSupportLibrary().getXmlFields());
        }
    }
}
