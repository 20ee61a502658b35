/*
 * Holds one received text command split into its name and argument string.
 */
using VRAPIASM;
using GTAPIASM;

namespace VR2
{	
	public class OptCmd
	{
		public string CmdName;
		public string CmdArgs;

		public OptCmd()
		{
			CmdName = "";
			CmdArgs = "";
		}
	}
}
