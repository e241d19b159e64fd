using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.ServiceProcess;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;

namespace CallaVio
{
	public class ASLService : ServiceBase
	{
		private System.ComponentModel.IContainer components;
		private static IpcChannel ipcsChan;

        #region Service Shutdown Behavior

        /// <summary>
        /// Class dispose function
        /// 
        /// This class overload of the dispose function is used to clean up the container for the 
        /// service object after it is stopped.
        /// </summary>
        /// <param name="disposing">Service is disposing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                //Dispose the service container component.
                components.Dispose();
            }

            base.Dispose(disposing);
        }

		/// <summary>
		/// Init Component method
		/// 
		/// This method sets the shutdown behavior and the name of the service.
		/// </summary>
		private void InitializeComponent()
		{
			this.CanShutdown = true;   //service class allows shutdown.
            this.ServiceName = "HP Health Check Service";
		}

        #endregion

        #region Service Initialization

		public ASLService()
		{
            // ServiceName set here must match the name the service is installed under, or the SCM
            // cannot attach to this process.
            this.InitializeComponent();
		}

        /// <summary>
        /// This function will start up and listen for a remoting object on startup.
        /// A failure is passed on, so the service does not run without its channel.
        /// </summary>
        /// <param name="args">Command line arguments (not used)</param>
        protected override void OnStart(string[] args)
        {
            // A failure in RegisterChannel, such as the port name already held by another listener
            // while exclusiveAddressUse is set, leaves OnStart and so fails the service start.
            RegisterChannel();
        }

		/// <summary>
		/// This function will initialize the ipc channel it is listening on.
		/// </summary>
		private void RegisterChannel()
		{
			IDictionary props = new System.Collections.Hashtable();
			// Clients reach the channel by this port name, and ActiveSupportLibrary is served on
			// it under the URI "ActiveSupportLibrary", with a new object for each call.
			props["portName"] = "HPASLService";

            // Create a SecurityIdentifier object for BUILTIN\Users well known SID.
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

            // Translate the BUILTIN\Users SID to an NTAccount to get \Users group
            // which is the only localized part of the string.
            string translatedAccountName = sid.Translate(typeof(NTAccount)).Value;

            // Authorize anybody in the Users group to use it
            props["authorizedGroup"] = translatedAccountName;
			props["exclusiveAddressUse"] = true;    // no other process may listen on the same port name
			// Low limits which types the remoting formatter will deserialize from callers.
			props["typeFilterLevel"] = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;

			//create the ipc channel here, by passing the dictionary
			ipcsChan = new IpcChannel(props, null, null);
			//register the ipc channel here
			ChannelServices.RegisterChannel(ipcsChan, false);
			//register our service
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(ActiveSupportLibrary), "ActiveSupportLibrary", WellKnownObjectMode.SingleCall);
		}

		private void writeLog(string strMessage)
		{
			try
			{
				// StreamWriter with only a path truncates the file, so each call replaces the
				// previous message rather than appending.
				TextWriter twLog = new StreamWriter("c:\\hcerror.log");
				twLog.Write(strMessage);
				twLog.Close();
			}
			catch
			{
				//do nothing
			}
		}
		
		#endregion

		#region Service Finalize

		/// <summary>
		/// The shutdown function in this case is when the system is shutdown.  The function accomplishes the cleanup desired when
		/// the system shuts down and then stops the service.
		/// </summary>
		protected override void OnShutdown()
		{
			try
			{
				// The channel is released before Stop, and Stop calls OnStop, which unregisters
				// again; the second attempt throws and disposeService absorbs it.
				disposeService();
				this.Stop();
			}
			catch
			{
				//ignore
			}
		}

		/// <summary>
		/// This is the function called to close out IPC channel.
		/// </summary>
		private void disposeService()
		{
			try
			{
				// ipcsChan is static and stays null if OnStart never ran; every exception here is
				// swallowed, so stopping never fails on the channel.
				ChannelServices.UnregisterChannel(ipcsChan);
			}
			catch
			{
				//ignore
			}
		}

		#endregion
		/// <summary>
		/// Class stop function
		/// 
		/// This class overload of the stop function is used to clean up after the 
		/// service object is stopped.
		/// </summary>
		protected override void OnStop()
		{
			try
			{
				disposeService();
			}
			catch
			{
				//ignore
			}
		}
	}
}
