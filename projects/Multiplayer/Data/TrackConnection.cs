using System;
using System.Collections.Generic;

namespace Multiplayer.Data
{
	/// <summary>One connection between two rails of a route.</summary>
	public class TrackConnectionData
	{
		public TrackConnectionKind Kind;

		/// <summary>The rail the connection leaves.</summary>
		public int FromRail;

		/// <summary>The rail the connection joins.</summary>
		public int ToRail;

		/// <summary>A shallow copy of the connection.</summary>
		public TrackConnectionData Copy()
		{
			// Every field is a value type or a string, so this shallow clone shares nothing the
			// caller could change through the original.
			return (TrackConnectionData)MemberwiseClone();
		}

		/// <summary>The connection's id.</summary>
		public string Id = string.Empty;

		/// <summary>The connection's name.</summary>
		public string Name = string.Empty;

		/// <summary>Metres on the corridor where the connection leaves.</summary>
		public double LeavePosition = double.NaN;

		/// <summary>Metres on the corridor where the connection joins.</summary>
		public double JoinPosition = double.NaN;

		public bool Increasing = true;

		/// <summary>The rail the connection runs by, or -1 for none.</summary>
		public int ViaRail = -1;

		/// <summary>The approach to the leave, in metres.</summary>
		public double ApproachMetres;

		public double ClearanceMetres;

		public bool ExtendedRed;

		/// <summary>The speed zone's figure, in km/h.</summary>
		public double SpeedZoneKph;

		/// <summary>True while the speed zone is posted.</summary>
		public bool SpeedZoneEnabled;

		/// <summary>The id of this connection's speed zone.</summary>
		public string SpeedZoneId = string.Empty;

		/// <summary>The zone's two ends, in metres along the corridor; NaN until set.</summary>
		public double SpeedZoneStart = double.NaN;
		public double SpeedZoneEnd = double.NaN;
	}

	/// <summary>Every connection a route has.</summary>
	public class TrackConnectionsData
	{
		/// <summary>A copy the caller may edit freely, down to each
		/// connection.</summary>
		public TrackConnectionsData Copy()
		{
			// The clone copies RouteFile, Fingerprint, SetUnixMs and SetBy, but it would still
			// share the list. The list is replaced next so that edits to the copy never reach this
			// object.
			TrackConnectionsData copy = (TrackConnectionsData)MemberwiseClone();
			// A null list on this object becomes an empty list on the copy.
			copy.Connections = new System.Collections.Generic.List<TrackConnectionData>(Connections == null ? 0 : Connections.Count);
			if (Connections != null)
			{
				foreach (TrackConnectionData connection in Connections)
				{
					// Null entries are kept in place, so the copy's count and indexes match the
					// original.
					copy.Connections.Add(connection == null ? null : connection.Copy());
				}
			}
			return copy;
		}

		/// <summary>The route file the connections belong to.</summary>
		public string RouteFile = string.Empty;

		/// <summary>The route's fingerprint.</summary>
		public string Fingerprint = string.Empty;

		public System.Collections.Generic.List<TrackConnectionData> Connections = new System.Collections.Generic.List<TrackConnectionData>();
		public long SetUnixMs;

		/// <summary>Who set the most recent revision.</summary>
		public string SetBy = string.Empty;
	}
}
