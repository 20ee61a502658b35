/*
 * Serves text commands to any number of TCP clients and keeps their socket handles in
 * m_socketList. On_ClientAccepted adds a socket, and On_ClientClosed and On_Exception remove it;
 * each takes a lock on the list, and so does SendEvent while writing. On_RecvCmd turns each
 * received line into an OptCmd, and ProcessOptCmd handles GetStatus, StopRecording and
 * StartRecording. It reads channel data from the VR2Main given to the constructor and counters
 * from VRAPIEnv. Replies go out as "Name field|field|...|\n" lines, the form VR2Client parses.
 */
using GTAPIASM;
using VRAPIASM;
using System;
using System.Collections.Generic;

namespace VR2
{	
	public class VR2Manager : GTTCPCMDServer
	{
		/// <summary>
		/// Every access in this class happens under a lock on this list.
		/// </summary>
		public List<System.IntPtr> m_socketList;
		public VR2Main m_vr2;
		
		public VR2Manager(VR2Main vr2)
		{
			m_vr2 = vr2;
			m_socketList = new List<System.IntPtr>();
		}

		/// <summary>
		/// A zero handle broadcasts to every listed socket. Any other handle is sent to only if it
		/// is still listed, so a reply to a client that has since closed is dropped. An exception
		/// from Send stops the rest of a broadcast and is logged.
		/// </summary>
		public void SendEvent(System.IntPtr hSocket, string eventName, string eventArg )
		{
			lock (m_socketList)
			{ 
				if (m_socketList.Count > 0)
				{
					try
					{
						string theCmd = eventName + " " + eventArg + "\n";
						if (hSocket == System.IntPtr.Zero)
						{
							// send to all clients
							for (int i=0; i<m_socketList.Count; i++)
								this.Send( m_socketList[i], theCmd, theCmd.Length );
						}
						else 
						{
							for (int i=0; i<m_socketList.Count; i++)
							{
								if (hSocket == m_socketList[i])
								{
									this.Send( hSocket, theCmd, theCmd.Length );
									break;
								}
							}
						}	
					}
					catch (Exception ex)
					{
						VRAPIEnv.Log(1, ex.ToString() );
					}
				}
			}
		}

		public override void On_ClientAccepted(System.IntPtr hSocket, System.IntPtr UserData)
		{
			lock (m_socketList)
			{ m_socketList.Add(hSocket); }		
		}

		public override void On_ClientClosed(System.IntPtr hSocket, System.IntPtr UserData)
		{
			lock (m_socketList)
			{ m_socketList.Remove( hSocket ); }
		}

		/// <summary>
		/// Framing works as in VR2Client. StopRecording and StartRecording have no catch of their
		/// own, so a bad channel number lands here and skips the buffer's remaining lines.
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
						OptCmd optCmd = new OptCmd();
						optCmd.CmdName = element.Substring(0, argPos );
						optCmd.CmdArgs = element.Substring(argPos+1);
						ProcessOptCmd( hSocket, optCmd );
					}
				}		
			}
			catch (Exception ex)
			{
				VRAPIEnv.Log(1, ex.ToString() );
			}
		}

		public override void On_SendCmd(System.IntPtr hSocket, string CmdStr, int nSize, System.IntPtr UserData)
		{
		}

		/// <summary>
		/// Dropping the socket keeps SendEvent from targeting a failed connection.
		/// </summary>
		public override void On_Exception(System.IntPtr hSocket, System.IntPtr UserData)
		{
			lock (m_socketList)
				m_socketList.Remove( hSocket );
		}

		/// <summary>
		/// Names are compared case-insensitively. Arguments split on ';', ',', space and '|'.
		/// Unknown names do nothing.
		/// </summary>
		public void ProcessOptCmd(System.IntPtr hSocket, OptCmd cmd )
		{
			if ( String.Compare(cmd.CmdName, "GetStatus", true) == 0 )
			{
				string retArgs;
			
				char[] splitter = {';', ',', ' ', '|' };
				string [] arguments = cmd.CmdArgs.Split(  splitter );

                // The selector "all", an empty selector, or anything other than "general" or
                // "channel N" sends no reply.
                if (arguments.Length > 0 && arguments[ 0 ].ToLower() != "all")
				{					
					if (arguments[ 0 ].ToLower() == "general")
					{
						// The layout is the channel count, total calls, successful calls, then one
						// status per channel, each followed by '|'. With two channels this gives
						// "2|10|7|0|1|".
						retArgs = m_vr2.MaxChanNum.ToString() + "|";
						retArgs += VRAPIEnv.GetTotalCallCount().ToString() + "|";
						retArgs += VRAPIEnv.GetSuccessfulCallCount().ToString() + "|";
						for (int i=0; i<m_vr2.MaxChanNum; i++)
							retArgs += VRAPIEnv.GetChanStatus( i ).ToString() + "|";
						
						SendEvent( hSocket,"StatusGeneral", retArgs );
					}
					else if (arguments[ 0 ].ToLower() == "channel" &&  arguments.Length > 1)
					{
						// A non-numeric or out-of-range channel sends nothing; the conversion
						// error is swallowed here.
						int chanNum = -1;
						try
						{
							chanNum = Convert.ToInt32( arguments[1] );
							if (chanNum >= 0 && chanNum < m_vr2.MaxChanNum )
							{
								// The 16 fields follow the order VR2Client's StatusChannel parser
								// reads. Times are written with GetSQLDateTime and read back with
								// GetDotNetDateTime. The status comes live from VRAPIEnv, not from
								// Channels.
								retArgs =  chanNum.ToString() + "|";
								retArgs += m_vr2.Channels[chanNum].CallerIP + "|";
								retArgs += m_vr2.Channels[chanNum].CallerID + "|";							
								retArgs += m_vr2.Channels[chanNum].CalleeIP + "|";							
								retArgs += m_vr2.Channels[chanNum].CalleeID + "|";							
								retArgs += VR2Main.GetSQLDateTime(m_vr2.Channels[chanNum].InitTime ) + "|";							
								retArgs += VR2Main.GetSQLDateTime(m_vr2.Channels[chanNum].ConnectTime ) + "|";							
								retArgs += VR2Main.GetSQLDateTime(m_vr2.Channels[chanNum].EndTime ) + "|";							
								retArgs += m_vr2.Channels[chanNum].UniqueID + "|";							
								retArgs += m_vr2.Channels[chanNum].AudioFile + "|";							
								retArgs += m_vr2.Channels[chanNum].AudioFileNum.ToString() + "|";
								retArgs += m_vr2.Channels[chanNum].Reason.ToString() + "|";
								retArgs += m_vr2.Channels[chanNum].CallDir.ToString() + "|";
								if ( m_vr2.Channels[chanNum].CallConnected )
									retArgs += "1" + "|";
								else retArgs += "0" + "|";
								retArgs += VRAPIEnv.GetChanStatus(chanNum).ToString() + "|";							
								retArgs += m_vr2.Channels[chanNum].DTMFStr + "|";
								this.SendEvent( hSocket,"StatusChannel", retArgs ); 
							}
						}
						catch (Exception ) {}
					}
				}
			}
			else
			if ( String.Compare(cmd.CmdName, "StopRecording", true) == 0 )
			{			
				char[] splitter = {';', ',', ' ', '|' };
				string [] arguments = cmd.CmdArgs.Split(  splitter );
				if (arguments.Length > 0)
				{						
					VRAPIEnv.StopChanRecording( Convert.ToInt32(arguments[0]) );
				}
			}
			else
			if ( String.Compare(cmd.CmdName, "StartRecording", true) == 0 )
			{
				char[] splitter = {';', ',', ' ', '|' };
				string [] arguments = cmd.CmdArgs.Split(  splitter );
				if (arguments.Length > 0)
				{						
					// Only the second token is used as the filename, so anything after a space,
					// comma, ';' or '|' is ignored. An empty string is passed when no name is
					// given.
					int chanNumber = Convert.ToInt32( arguments[0] );
					if (arguments.Length > 1)
						VRAPIEnv.StartChanRecording( chanNumber , arguments[1]  );
					else VRAPIEnv.StartChanRecording( chanNumber , "" );
				}
			}
		}
	}
}
