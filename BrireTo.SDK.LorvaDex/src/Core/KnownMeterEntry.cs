using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Core
{
	using BrireTo.SDK.LorvaDex.Interface;
	using BrireTo.SDK.LorvaDex.Legacy;

	/// <summary>
	/// Delegates to the == operator. Every entry hashes to 0, so hashed collections using this
	/// comparer put all entries in one bucket and compare each one linearly.
	/// </summary>
	public class KnownMeterEntryComparer : IEqualityComparer<KnownMeterEntry>
	{
		public bool Equals(KnownMeterEntry x, KnownMeterEntry y)
		{
			return x == y;
		}

		public int GetHashCode(KnownMeterEntry obj)
		{
			return 0;
		}
	}

	public class KnownMeterEntry : IHasId, IEquatable<KnownMeterEntry>
	{
		/// <summary>
		/// Id of the meter
		/// </summary>
		public int Id { get; set; }

		/// <summary>
		/// User's nickname for meter
		/// </summary>
		public string Nickname { get; set; }

		/// <summary>
		/// MeterType read from meter
		/// </summary>
		public MeterType Type { get; set; }

		/// <summary>
		/// Serial Number read from meter
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// Host/IP to connect to
		/// </summary>
		public string ActiveHost { get; set; }

		/// <summary>
		/// Port to use for connection
		/// </summary>
		public ushort ActivePort { get; set; }

		/// <summary>
		/// Use secure (https/wss) port
		/// </summary>
		public bool? ActiveSecure { get; set; }

		/// <summary>
		/// Id of the reference project (optional)
		/// </summary>
		public int ProjectId { get; set; }

		/// <summary>
		/// Is this meter hidden or not
		/// (Used by AutoSearch to mark localhost virtual serial meters)
		/// </summary>
		public bool Hidden { get; set; }

		/// <summary>
		/// Unix time in seconds of last connection, live data or file read
		/// </summary>
		public long LastSeen { get; set; }

		/// <summary>
		/// Ignore any settings for 831C if this is set. I.E., treat connections as local
		/// </summary>
		public bool FixedSite { get; set; }

		/// <summary>
		/// File type selection for auto download on connect to bare meter
		/// </summary>
		public DownloadEvent AutoDownload { get; set; }

		public bool DeleteStaleFiles { get; set; }

		/// <summary>
		/// Nickname, or type and serial
		/// </summary>
		[JsonIgnore]
		public string DisplayName => ToString();

		/// <summary>
		/// COM port number selected by user (not serialized)
		/// </summary>
		[JsonIgnore]
		public int ComPortNumber { get; set; }

		/// <summary>
		/// Sets <see cref="LastSeen"/> to Epoch seconds
		/// </summary>
		public void UpdateLastSeen()
		{
			// Stores whole seconds since LDConstants.Epoch. DateTime.Now is local time while Epoch
			// is UTC, so the result is offset by the local UTC offset. The cast to int truncates
			// any fraction.
			LastSeen = (int)(DateTime.Now - LDConstants.Epoch).TotalSeconds;
		}

		/// <summary>
		/// An entry counts as unresolved only when both the model is unknown and no serial number
		/// is stored.
		/// </summary>
		public bool IsUnresolved()
		{
			return Type == MeterType.MUnknown && string.IsNullOrEmpty(SerialNumber);
		}

		/// <summary>
		/// Displayed on list boxes and tooltips
		/// 
		/// Nickname if not null or empty, otherwise "Model Serial" or just Host/IP
		/// </summary>
		public override string ToString()
		{
			string text = string.IsNullOrEmpty(Nickname) ?
				LDConvert.GetModelFromMeterType(Type) + " " + SerialNumber : Nickname;

			// With no nickname, an unknown model and no serial, the text may be blank or just a
			// space. In that case the host is shown, which may itself be null.
			if (string.IsNullOrWhiteSpace(text))
			{
				text = ActiveHost;
			}

			return text;
		}

		public static bool operator ==(KnownMeterEntry obj1, KnownMeterEntry obj2)
		{
			if (ReferenceEquals(obj1, obj2))
			{
				return true;
			}

			if (ReferenceEquals(obj1, null))
			{
				return false;
			}
			if (ReferenceEquals(obj2, null))
			{
				return false;
			}

			return obj1.Equals(obj2);
		}

		public static bool operator !=(KnownMeterEntry obj1, KnownMeterEntry obj2)
		{
			return !(obj1 == obj2);
		}

		/// <summary>
		/// Fixed-site entries match on host and port. Other entries match on model and serial
		/// number, plus Id when the serial is empty. A fixed-site entry never equals a non-fixed
		/// one.
		/// </summary>
		public bool Equals(KnownMeterEntry other)
		{
			bool retStat = false;

			if (other is null)
			{
				retStat = false;
			}
			else if (ReferenceEquals(this, other))
			{
				retStat = true;
			}
			else if (other.FixedSite && FixedSite)
			{
				retStat = (other.ActiveHost == ActiveHost && other.ActivePort == ActivePort);
			}
			else if (!other.FixedSite && !FixedSite)
			{
				retStat = (other.SerialNumber == SerialNumber && other.Type == Type &&
					(!string.IsNullOrEmpty(other.SerialNumber) || other.Id == Id));
			}

			return retStat;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as KnownMeterEntry);
		}

		/// <summary>
		/// Hashes only Id, but Equals can match entries whose Ids differ. Two equal entries may
		/// therefore get different hash codes.
		/// </summary>
		public override int GetHashCode()
		{
			return 2108858624 + Id.GetHashCode();
		}
	}
}
