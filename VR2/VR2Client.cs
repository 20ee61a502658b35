/*
 * Receives newline-framed text commands over a TCP connection and turns them into calls on empty
 * virtual hooks that a subclass overrides. On_RecvCmd splits each line into a name and an argument
 * string, and ProcessServerCmd splits the arguments on '|' and picks the hook by name. The socket
 * handle saved in On_ClientAccepted is cleared in On_ClientClosed. Because SendOutCmd writes only
 * while that handle is non-zero, GetStatus, StopRecording and StartRecording are dropped silently
 * before a connection or after it closes. Outgoing lines use the same "Name args\n" form that
 * VR2Manager parses.
 */
using System;
using GTAPIASM;
using VRAPIASM;

namespace VR2
{ 
	public class VR2Client : GTTCPCMDClient
	{
		public System.IntPtr m_hSocket;
		
		public VR2Client()
		{
			m_hSocket = System.IntPtr.Zero;
		}
		
		/// <summary>
		/// ServerConnected(true) runs only after the handle is stored, so an override can send
		/// commands from inside it.
		/// </summary>
		public override void On_ClientAccepted(System.IntPtr hSocket, System.IntPtr UserData )
		{
			m_hSocket = hSocket;
			this.ServerConnected( true );
		}

		public override void On_ClientClosed(System.IntPtr hSocket, System.IntPtr UserData )
		{
			m_hSocket = System.IntPtr.Zero;
			ServerConnected( false );
		}

		/// <summary>
		/// Each line is trimmed of spaces and cut at its first space, so " CallDTMF 3|5|125" gives
		/// the name "CallDTMF" and the arguments "3|5|125". A line with no space is skipped. An
		/// exception that reaches this catch stops the remaining lines of the buffer and is logged
		/// at level 1.
		/// </summary>
		public override void On_RecvCmd(System.IntPtr hSocket, string CmdStr, int nSize, System.IntPtr UserData)
		{
			char[] splitter = {'\n'};
			string [] cmds = CmdStr.Split(splitter,StringSplitOptions.RemoveEmptyEntries);

			try
			{
				for (int i=0; i<cmds.Length; i++)
				{
					string element = cmds[i];
					element = element.TrimStart(' ');
					element = element.TrimEnd(' ', '\n');
	
					int argPos = element.IndexOf(' ');
					if (argPos > 0)
					{
						this.ProcessServerCmd(element.Substring(0, argPos ), element.Substring(argPos+1));
					}
				}		
			}
			catch (Exception ex)
			{
				VRAPIEnv.Log(1, ex.ToString() );
			}
		}
	
		/// <summary>
		/// The hooks below are empty and are called by ProcessServerCmd with positional fields.
		/// Numeric text fields are converted with Convert.ToInt32 or Convert.ToUInt32 before the
		/// call.
		/// </summary>
		public virtual void OnCallOffered(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID, uint CallTime, string UniqueID, string AudioFile, 
			int CallDir )
		{
		}

		public virtual void OnCallConnected(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID,
			uint InitTime, uint ConnectTime, string UniqueID, string AudioFile,
			int CallDir )
		{
		}

		public virtual void OnCallIdle(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID,
			uint InitTime, uint ConnectTime, uint EndTime, string UniqueID, string AudioFile,
			int AudioFileNum, int Reason, int CallDir, string DTMFStr)
		{
		}



		public virtual void OnCallDTMF(int ChanIndex, string KeyPressed, string DTMFStr)
		{
		}

		public virtual void OnCallInfo(int ChanIndex, string CallerIP, string CallerID, string CalleeIP, string CalleeID,
			string UniqueID, string AudioFile, int CallDir)
		{
		}
	
		/// <summary>
		/// Called with true when a connection is accepted and with false when it closes.
		/// </summary>
		public virtual void ServerConnected( bool bConnected )
		{

		}

		public virtual void OnStatusGeneral( string[] members )
		{
		}

		public virtual void OnStatusChannel( VR2Channel chan )
		{
		}

		/// <summary>
		/// Receives diagnostic text from ProcessServerCmd: the raw StatusChannel line with its
		/// field count, and any exception text.
		/// </summary>
		public virtual void LogoutText( string logInfo )
		{}

		public virtual void CDRRawData( string cdr )
		{}

		public void GetStatus( string staName )
		{
			string cmdStr = "GetStatus " + staName;
			this.SendOutCmd( cmdStr );
		}

		public void StopRecording( int ch )
		{
			string cmdStr = "StopRecording " + ch.ToString();
			this.SendOutCmd( cmdStr );
		}

		/// <summary>
		/// A filename is appended only when it is non-empty, giving "StartRecording 2 rec.wav" or
		/// "StartRecording 2". A null filename throws on Length.
		/// </summary>
		public void StartRecording( int ch , string filename )
		{
			string cmdStr = "StartRecording " + ch.ToString();
			if (filename.Length > 0)
			{
				cmdStr = cmdStr + " ";
				cmdStr = cmdStr + filename;
			}
			this.SendOutCmd( cmdStr );        				
		}


		/// <summary>
		/// The trailing newline lets the receiver split lines. The length passed is the character
		/// count of the string.
		/// </summary>
		public void SendOutCmd( string sCmd )
		{
			sCmd += "\n";
			if (m_hSocket != System.IntPtr.Zero)
			{
				base.Send( m_hSocket, sCmd, sCmd.Length);
			}             
		}

		#region process local system command which the vr2 is asking to do things

		/// <summary>
		/// Command names match exactly, including case, and unknown names are ignored. Fields are
		/// positional. Too few fields throw IndexOutOfRangeException and bad numbers throw
		/// FormatException; both land in the final catch and go to LogoutText, so the hook is not
		/// called. Example: "CallDTMF" with "3|5|125" calls OnCallDTMF(3, "5", "125").
		/// </summary>
		public void ProcessServerCmd( string cmdName, string cmdArgs )
		{
			char[] splitter = {'|' };
			string [] arguments = cmdArgs.Split(  splitter );

			try
			{
				if (cmdName == "CallOffered")
				{
					OnCallOffered(Convert.ToInt32(arguments[0]), arguments[1],
						arguments[2], arguments[3], arguments[4], 
						Convert.ToUInt32( arguments[5]), arguments[6],
						arguments[7], Convert.ToInt32( arguments[8]) );
				}
				else if (cmdName == "CallConnected")
				{
					OnCallConnected(Convert.ToInt32(arguments[0]), arguments[1],
						arguments[2], arguments[3], arguments[4], 
						Convert.ToUInt32( arguments[5]),
						Convert.ToUInt32( arguments[6]), arguments[7],
						arguments[8], Convert.ToInt32 (arguments[9]) );
				}
				else if (cmdName == "CallIdle")
				{
					OnCallIdle(Convert.ToInt32(arguments[0]), arguments[1],
						arguments[2], arguments[3], arguments[4], 
						Convert.ToUInt32( arguments[5]),
						Convert.ToUInt32( arguments[6]),
						Convert.ToUInt32( arguments[7]), 
						(arguments[8]), 
						arguments[9], 
						Convert.ToInt32(arguments[10]),
						Convert.ToInt32( arguments[11]),
						Convert.ToInt32( arguments[12]),						
						arguments[13]);
				}
				else if (cmdName == "CallDTMF")
				{
					OnCallDTMF( Convert.ToInt32( arguments[0]), 
						arguments[1],
						arguments[2]); 						
				}
				else if (cmdName == "CallInfo")
				{
					OnCallInfo(Convert.ToInt32(arguments[0]), arguments[1],
						arguments[2], arguments[3], arguments[4], 
						(arguments[5]), 
						(arguments[6]),  Convert.ToInt32( arguments[7]) );
				}
				else if (cmdName == "CDRRawData")
				{
					// Only the text before the first '|' is passed on.
					CDRRawData( arguments[0] );
				}
				else if (cmdName == "StatusGeneral" )
				{
					// VR2Manager ends every field with '|', so the array it produces ends with an
					// empty element.
					OnStatusGeneral(arguments);
				}
				else if (cmdName == "StatusChannel" )
				{
					VR2Channel chan = new VR2Channel();

					LogoutText(cmdName + " " + cmdArgs + " members count " + arguments.Length.ToString() );
					
					// With fewer than 15 fields no field is set, so whether OnStatusChannel runs
					// depends on the default ChanIndex of VR2Channel.
					if (arguments.Length >= 15)
					{
						// This conversion has no guard of its own, so a bad index goes to the
						// outer catch and no channel is reported.
						chan.ChanIndex = Convert.ToInt32(arguments[0]);
						chan.CallerIP = arguments[1];
						chan.CallerID = arguments[2];
						chan.CalleeIP = arguments[3];
						chan.CalleeID = arguments[4];
						// Each later field is parsed in its own try. A bad value leaves only that
						// field at its default, and the rest still fill.
						try
						{
							chan.InitTime = VR2Main.GetDotNetDateTime(arguments[5]);
						}
						catch (Exception )
						{}

						try
						{
							chan.ConnectTime = VR2Main.GetDotNetDateTime(arguments[6]);								
						}
						catch (Exception )
						{}

						try
						{
							chan.EndTime = VR2Main.GetDotNetDateTime(arguments[7]);
						}
						catch (Exception )
						{ }


						chan.UniqueID = arguments[8];
						chan.AudioFile = arguments[9];										
						try
						{
							chan.AudioFileNum = Convert.ToInt32( arguments[ 10] );
						}
						catch (Exception ) {}
						try
						{
							chan.Reason = Convert.ToInt32( arguments[ 11 ] );
						}
						catch (Exception ) {}
						try
						{
							chan.CallDir = Convert.ToInt32( arguments[ 12 ] );
						}
						catch (Exception ) {} 
						try
						{
							chan.CallConnected = ( Convert.ToInt32( arguments[ 13 ] ) == 1);
						}
						catch (Exception ) {} 
						try
						{
							chan.ChanStatus = Convert.ToInt32( arguments[ 14 ] );
						}
						catch (Exception ) {} 

						// VR2Manager's reply adds DTMFStr plus a trailing '|', which gives 17
						// elements.
						if (arguments.Length > 15)
							chan.DTMFStr = arguments[ 15 ];
					}

					// A negative index means no usable channel, so the hook is skipped.
					if (chan.ChanIndex >= 0)
						this.OnStatusChannel( chan );
				}
			}
			catch( Exception ex )
			{
				LogoutText(ex.ToString() );
			}
		}

		#endregion		 
	}
}
