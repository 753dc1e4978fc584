/*
 * Stand-in for OpenNETCF.Net.DestinationInfo (one Windows CE Connection Manager destination
 * network, CONNMGR_DESTINATION_INFO): its guid and its description.
 */
using System;

namespace OpenNETCF.Net
{
	public class DestinationInfo
	{
		public Guid guid;
		public string description;

		public DestinationInfo()
		{
		}

		public DestinationInfo(Guid guid, string description)
		{
			this.guid = guid;
			this.description = description;
		}
	}
}
