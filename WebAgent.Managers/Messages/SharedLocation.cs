/*
 * Data record that links an id and a share guid to a location.
 */
using System;

namespace WebAgent.Managers.Messages
{
	public class SharedLocation
	{
		public string Id { get; set; }
		public Guid Share { get; set; }
		public string Location { get; set; }
	}
}
