using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using BrariVan.Core.Configuration;
using BrariVan.Framework.ErrorHandling;
using BrariVan.Utility.Common;

namespace BrariVan.Core.SystemNotification.SystemNotificationImpl {

	#region class RemotingHelper
	/// <summary>
	/// Helper utility that returns various things from the server configuration for the SystemNotification component
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	internal sealed class RemotingHelper {

		#region Constants
		private const string DefaultRegistrationName = "BrariVan.Core.SystemNotificationService";
		private static string DefaultRemotingHost = System.Environment.MachineName;
		private const string TCPChannelTypeValue = "tcp";
		private const string HTTPChannelTypeValue = "http";
		private const string DefaultChannelTypeValue = "tcp";
		#endregion Constants

		#region Variables
		private static ComponentDeploymentSpec _deploymentSpec = null;
		private int _remotingPort;
		private string _remotingHost;
		private string _remotingRegistrationName;
		private static string _channelTypeValue = null;
		private IChannel _remotingServerChannel;
		#endregion Variables

		#region Properties

		private static ComponentDeploymentSpec DeploymentSpec {
			get {
				// Once loaded, the spec is cached for the process. A null spec throws and is
				// looked up again on the next access.
				if (_deploymentSpec == null) {
					_deploymentSpec = SystemNotification.ConfigurationManager.DeploymentSpec;
					if (null == _deploymentSpec) {
						throw new SystemNotificationException(ErrorCode.ComponentInitializationError, "Deployment Spec is null");
					}
				}
				return _deploymentSpec;
			}
		}

		/// <summary>
		/// Returns the remoting port from the deployment spec in the server configuration settings.
		/// If it was set with the RemotingPort property, the set value is returned instead.
		/// </summary>
		public int RemotingPort {
			get {
				// Zero or less means not loaded yet, so assigning 0 through the setter makes the
				// next read reload from the deployment spec. A configured value of zero or less
				// throws.
				if (_remotingPort <= 0) {
					string remotingPort = DeploymentSpec.RemotingPort.ToString();

					try {
						_remotingPort = int.Parse(remotingPort);
					}
					catch (Exception ex) {
						throw new SystemNotificationException(ex, ErrorCode.InvalidConfigurationValue, "Remoting Port = " + remotingPort);
					}

					if (_remotingPort <= 0) {
						throw new SystemNotificationException(ErrorCode.InvalidConfigurationValue, "Remoting Port = " + _remotingPort);
					}
				}
				return _remotingPort;
			}
			set {
				_remotingPort = value;
			}
		}

		/// <summary>
		/// Returns the remoting host name of the server.  Returns local machine name as default
		/// as specified by DefaultRemotingHost.
		/// </summary>
		public string RemotingHost {
			get {
				if (_remotingHost == null) {
					_remotingHost = DeploymentSpec.RemotingHost;
					if (ValueUtility.IsEmptyOrNullString(_remotingHost)) {
						_remotingHost = RemotingHelper.DefaultRemotingHost;
					}
				}
				return _remotingHost;
			}
			set {
				// An empty value is stored as null, so the next read falls back to the spec and
				// then to the machine name.
				if (ValueUtility.IsEmptyOrNullString(value)) {
					_remotingHost = null;
				} else {
					_remotingHost = value;
				}
			}
		}

		/// <summary>
		/// Returns the remoting registration name for the remote server object.
		/// Defaults to RemotingHelper.DefaultRegistrationName
		/// </summary>
		public string RemotingRegistrationName {
			get {
				if (_remotingRegistrationName == null) {
					_remotingRegistrationName = DeploymentSpec.RemotingName;
					if (ValueUtility.IsEmptyOrNullString(_remotingRegistrationName)) {
						_remotingRegistrationName = RemotingHelper.DefaultRegistrationName;
					}
				}
				return _remotingRegistrationName;
			}
		}

		/// <summary>
		/// Returns the remoting channel type from the server side deployment settings 
		/// or defaults to "tcp" if that value is not specified.
		/// </summary>
		public static string ChannelTypeValue {
			get {
				// This is a static cache: the value is read and lowercased once per process and
				// shared by all helper instances.
				if (_channelTypeValue == null) {
					_channelTypeValue = DeploymentSpec.RemotingChannel;

					if (ValueUtility.IsEmptyOrNullString(_channelTypeValue)) {
						_channelTypeValue = RemotingHelper.DefaultChannelTypeValue;
					} else {
						_channelTypeValue = _channelTypeValue.ToLower();
					}
				}
				return _channelTypeValue;
			}
		}

		/// <summary>
		/// Returns the server side remoting channel. If no channel is set yet, an already registered channel with the
		/// same name is reused, or a new tcp or http channel is created and registered.
		/// </summary>
		public IChannel RemotingServerChannel {
			get {
				if (_remotingServerChannel == null) {

					string remotingChannelName = null;
					bool isTCP = true;

					string conType = ChannelTypeValue;
					// The value is lowercased, so "TCP", or anything else beginning with "tcp",
					// selects the TCP channel. A value starting with neither "tcp" nor "http" is
					// rejected.
					if (conType.StartsWith(RemotingHelper.TCPChannelTypeValue)) {
						// The name carries the port so each port gets its own channel, e.g. port
						// 8085 gives "BrariVanServerTcpChannel-8085".
						remotingChannelName = string.Format("BrariVanServerTcpChannel-{0}", this.RemotingPort);
					} else if (conType.StartsWith(RemotingHelper.HTTPChannelTypeValue)) {
						remotingChannelName = string.Format("BrariVanServerHttpChannel-{0}", this.RemotingPort);
						isTCP = false;
					} else {
						throw new SystemNotificationException(ErrorCode.InvalidConfigurationValue, conType);
					}

					bool channelAlreadyRegistered = false;
					// Registering a second channel under a name already in use makes
					// ChannelServices throw, so a channel left registered by an earlier start on
					// the same port is found by name and reused.
					foreach (IChannel reg in ChannelServices.RegisteredChannels) {
						if (reg.ChannelName == remotingChannelName) {
							_remotingServerChannel = reg;
							channelAlreadyRegistered = true;
							break;
						}
					}

					if (_remotingServerChannel == null) {
						IDictionary props = new Hashtable();
						props["name"] = remotingChannelName;
						props["port"] = this.RemotingPort.ToString();

						Hashtable extraSinks = new Hashtable();
						// Low type filtering limits which types the binary formatter will
						// deserialize from incoming calls.
						extraSinks["typeFilterLevel"] = "Low";

						if (isTCP) {
							_remotingServerChannel = new TcpChannel(props, null, new BinaryServerFormatterSinkProvider(extraSinks, null));

						} else if (conType.StartsWith(RemotingHelper.HTTPChannelTypeValue)) {
							_remotingServerChannel = new HttpChannel(props, null, new BinaryServerFormatterSinkProvider(extraSinks, null));
						}

					}
					if (!channelAlreadyRegistered) {
						// With custom errors off, remote callers receive the full server-side
						// exception details.
						if (RemotingConfiguration.CustomErrorsMode != CustomErrorsModes.Off) {
							RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
						}
						ChannelServices.RegisterChannel(_remotingServerChannel, false); // Do NOT Secure!
					}
				}
				return _remotingServerChannel;
			}
			set {
				_remotingServerChannel = value;
			}
		}
		#endregion Properties

		#region Methods

		/// <summary>
		/// Returns a remote URI built from the channel type, the configured remoting host, the remoting port
		/// and the registration name.
		/// See also GetLocalURI().
		/// </summary>
		/// <returns>Remote URI</returns>
		public string GetRemoteURI() {
			return string.Format(@"{0}://{1}:{2}/{3}", RemotingHelper.ChannelTypeValue, RemotingHost, RemotingPort, RemotingRegistrationName);
		}

		/// <summary>
		/// Returns a URI built from the channel type, the local machine name, the remoting port
		/// and the registration name.
		/// </summary>
		/// <returns>Local URI</returns>
		public string GetLocalURI() {
			// Unlike GetRemoteURI, this ignores any configured or assigned host.
			return string.Format(@"{0}://{1}:{2}/{3}", RemotingHelper.ChannelTypeValue, Environment.MachineName, RemotingPort, RemotingRegistrationName);
		}
		#endregion Methods

		#region Dispose

		public void Dispose() {
			// This only drops the reference. The channel stays registered, so a later read finds
			// it by name and reuses it.
			_remotingServerChannel = null;
		}

		#endregion
	}
	#endregion class RemotingHelper
}
