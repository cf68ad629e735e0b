/*
 * Converts consist operations (with their steps, legs, fit checks and protection requests), car
 * numbers, end valves, clients, AI journeys and special instructions to and from a sequential
 * binary form using PayloadWriter and PayloadReader. Each writer appends fields in a fixed order,
 * and its paired reader must consume them in exactly that order, so any added field has to be
 * placed identically on both sides. Nested records are written as byte blobs with w.Bytes and
 * decoded from their own PayloadReader. Decoders cap list counts and return null or false on an
 * out-of-range count or an undefined enum. Many fields take defaults such as -1 or NaN when the
 * reader reports no more data.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data.Binary
{
	internal static partial class PayloadSerializers
	{
		/// <summary>
		/// Writes the operation header, then the steps, requests, notes and history as counted
		/// lists. Some trims each list to the same cap (16, 32, 24, 32) that the decoder accepts,
		/// so an encoded record never exceeds the decoder's limits. Returns null for a null
		/// operation.
		/// </summary>
		private static byte[] ConsistOperationRecord(ConsistOperationData d)
		{
			if (d == null) return null;
			PayloadWriter w = new PayloadWriter();
			w.Int(d.Serial);
			w.Byte((byte)d.Kind);
			w.Int(d.TrainId);
			w.String(d.TrainName);
			w.String(d.By);
			w.Long(d.CreatedUnixMs);
			w.Byte((byte)d.Routing);
			w.Int(d.TargetId);
			w.String(d.TargetName);
			w.Int(d.DestinationRail);
			w.Double(d.DestinationPosition);
			w.Byte((byte)d.PostControl);
			// The post route is nested as its own byte blob, so its length does not disturb the
			// fields that follow.
			w.Bytes(UncoupleRoute(d.PostRoute));
			w.Byte((byte)d.Status);
			w.Long(d.StatusUnixMs);
			w.String(d.Detail);
			w.String(d.Reason);
			w.String(d.AuthorizedBy);
			w.Long(d.AuthorizedUnixMs);
			w.String(d.HeldBy);
			w.Int(d.StepIndex);
			// Some drops null steps, so ConsistStepRecord, which has no null check, only ever
			// receives real steps.
			List<ConsistStepData> steps = Some(d.Steps, 16);
			w.Int(steps.Count);
			foreach (ConsistStepData step in steps) w.Bytes(ConsistStepRecord(step));
			List<ConsistRequestData> requests = Some(d.Requests, 32);
			w.Int(requests.Count);
			foreach (ConsistRequestData request in requests) w.Bytes(ConsistRequestRecord(request));
			List<string> notes = Some(d.Notes, 24);
			w.Int(notes.Count);
			foreach (string note in notes) w.String(note);
			List<ConsistHistoryData> history = Some(d.History, 32);
			w.Int(history.Count);
			// History entries are written inline rather than as nested blobs, so the decoder must
			// read exactly these four fields per entry.
			foreach (ConsistHistoryData entry in history)
			{
				w.Byte((byte)entry.Status);
				w.Int(entry.Step);
				w.Long(entry.UnixMs);
				w.String(entry.Detail);
			}
			return w.ToArray();
		}
		/// <summary>
		/// Reverses the writer field by field. Returns null when the serial is the only data
		/// present, when a list count is out of range, when any step fails to decode, or when
		/// Status or Kind is not a defined enum value.
		/// </summary>
		private static ConsistOperationData ConsistOperationRecord(byte[] bytes)
		{
			if (bytes == null) return null;
			PayloadReader r = new PayloadReader(bytes);
			ConsistOperationData d = new ConsistOperationData();
			d.Serial = r.Int();
			// A payload that ends right after the serial is treated as no record at all.
			if (!r.HasMore) return null;
			d.Kind = (ConsistOperationKind)r.Byte();
			d.TrainId = r.HasMore ? r.Int() : -1;
			d.TrainName = r.String() ?? string.Empty;
			d.By = r.String() ?? string.Empty;
			d.CreatedUnixMs = r.Long();
			d.Routing = (ConsistRouting)r.Byte();
			d.TargetId = r.HasMore ? r.Int() : -1;
			d.TargetName = r.String() ?? string.Empty;
			d.DestinationRail = r.HasMore ? r.Int() : -1;
			d.DestinationPosition = r.HasMore ? r.Double() : double.NaN;
			d.PostControl = (RecouplePostControl)(r.HasMore ? r.Byte() : (byte)RecouplePostControl.None);
			d.PostRoute = UncoupleRoute(r.Bytes());
			d.Status = (ConsistOperationStatus)r.Byte();
			d.StatusUnixMs = r.Long();
			d.Detail = r.String() ?? string.Empty;
			d.Reason = r.String() ?? string.Empty;
			d.AuthorizedBy = r.String() ?? string.Empty;
			d.AuthorizedUnixMs = r.Long();
			d.HeldBy = r.String() ?? string.Empty;
			d.StepIndex = r.Int();
			int steps = r.Int();
			// A count outside 0..16 means the data is malformed, so the whole operation is
			// rejected rather than partly filled.
			if (steps < 0 || steps > 16) return null;
			for (int i = 0; i < steps; i++)
			{
				ConsistStepData step = ConsistStepRecord(r.Bytes());
				if (step == null) return null;
				d.Steps.Add(step);
			}
			int requests = r.Int();
			if (requests < 0 || requests > 32) return null;
			for (int i = 0; i < requests; i++)
			{
				ConsistRequestData request = ConsistRequestRecord(r.Bytes());
				// Unlike a failed step, a request that fails to decode is dropped and the rest of
				// the operation is kept.
				if (request != null) d.Requests.Add(request);
			}
			int notes = r.Int();
			if (notes < 0 || notes > 24) return null;
			for (int i = 0; i < notes; i++) d.Notes.Add(r.String() ?? string.Empty);
			int history = r.Int();
			if (history < 0 || history > 32) return null;
			for (int i = 0; i < history; i++)
				d.History.Add(new ConsistHistoryData
				{
					Status = (ConsistOperationStatus)r.Byte(),
					Step = r.Int(),
					UnixMs = r.Long(),
					Detail = r.String() ?? string.Empty
				});
			// The byte-to-enum casts above accept any value, so the two enums that decide how the
			// operation is handled are validated here, after every field has been consumed.
			if (!Enum.IsDefined(typeof(ConsistOperationStatus), d.Status) ||
			    !Enum.IsDefined(typeof(ConsistOperationKind), d.Kind)) return null;
			return d;
		}
		/// <summary>
		/// Copies at most the given number of non-null items, skipping nulls before the cap is
		/// checked. For example, [a, null, b, c] with a limit of 2 yields [a, b]. A null source
		/// gives an empty list, so callers can always write Count.
		/// </summary>
		private static List<T> Some<T>(IEnumerable<T> items, int most) where T : class
		{
			List<T> result = new List<T>();
			if (items == null) return result;
			foreach (T item in items)
			{
				if (item == null) continue;
				if (result.Count >= most) break;
				result.Add(item);
			}
			return result;
		}
		/// <summary>
		/// Encodes one step, with its legs nested as blobs capped at 8. The step must not be null.
		/// </summary>
		private static byte[] ConsistStepRecord(ConsistStepData s)
		{
			PayloadWriter w = new PayloadWriter();
			w.Byte((byte)s.Kind);
			w.Byte((byte)s.Status);
			w.String(s.Label);
			w.Bytes(UncoupleRecord(s.Uncouple));
			w.Int(s.CutAfterCars);
			w.Int(s.TargetId);
			w.String(s.TargetName);
			w.Double(s.ApproachMph);
			w.Int(s.Rail);
			w.Double(s.Position);
			List<ConsistLegData> legs = Some(s.Legs, 8);
			w.Int(legs.Count);
			foreach (ConsistLegData leg in legs) w.Bytes(ConsistLegRecord(leg));
			w.Int(s.Leg);
			w.Double(s.HoldSeconds);
			w.Double(s.TrainMetres);
			w.Int(s.UncoupleSerial);
			w.Int(s.RecoupleSerial);
			w.Int(s.Attempts);
			w.Int(s.SeparatedId);
			w.String(s.Detail);
			w.String(s.Reason);
			w.Long(s.StartedUnixMs);
			w.Long(s.DoneUnixMs);
			w.Double(s.CouplingMph);
			return w.ToArray();
		}
		/// <summary>
		/// Decodes a step in writer order. Missing trailing numeric fields fall back to fixed
		/// defaults, such as -1 for ids and rails, NaN for positions and lengths, and set speeds
		/// for the approach and coupling values. Returns null on a leg count outside 0..8, on any
		/// leg that fails to decode, or when Kind or Status is undefined.
		/// </summary>
		private static ConsistStepData ConsistStepRecord(byte[] bytes)
		{
			if (bytes == null) return null;
			PayloadReader r = new PayloadReader(bytes);
			ConsistStepData s = new ConsistStepData();
			s.Kind = (ConsistStepKind)r.Byte();
			s.Status = (ConsistStepStatus)r.Byte();
			s.Label = r.String() ?? string.Empty;
			s.Uncouple = UncoupleRecord(r.Bytes());
			s.CutAfterCars = r.Int();
			s.TargetId = r.HasMore ? r.Int() : -1;
			s.TargetName = r.String() ?? string.Empty;
			s.ApproachMph = r.HasMore ? r.Double() : 5.0;
			s.Rail = r.HasMore ? r.Int() : -1;
			s.Position = r.HasMore ? r.Double() : double.NaN;
			int legs = r.Int();
			if (legs < 0 || legs > 8) return null;
			for (int i = 0; i < legs; i++)
			{
				ConsistLegData leg = ConsistLegRecord(r.Bytes());
				// One bad leg rejects the whole step, which in turn rejects the enclosing
				// operation.
				if (leg == null) return null;
				s.Legs.Add(leg);
			}
			s.Leg = r.Int();
			s.HoldSeconds = r.Double();
			s.TrainMetres = r.HasMore ? r.Double() : double.NaN;
			s.UncoupleSerial = r.Int();
			s.RecoupleSerial = r.Int();
			s.Attempts = r.Int();
			s.SeparatedId = r.HasMore ? r.Int() : -1;
			s.Detail = r.String() ?? string.Empty;
			s.Reason = r.String() ?? string.Empty;
			s.StartedUnixMs = r.Long();
			s.DoneUnixMs = r.Long();
			s.CouplingMph = r.HasMore ? r.Double() : 3.0;
			if (!Enum.IsDefined(typeof(ConsistStepKind), s.Kind) ||
			    !Enum.IsDefined(typeof(ConsistStepStatus), s.Status)) return null;
			return s;
		}
		/// <summary>
		/// Encodes a leg: route and fit are nested blobs, and the path is written as inline (rail,
		/// position) pairs after its count, capped at 64 points.
		/// </summary>
		private static byte[] ConsistLegRecord(ConsistLegData l)
		{
			PayloadWriter w = new PayloadWriter();
			w.Bytes(UncoupleRoute(l.Route));
			w.String(l.Label);
			w.Bool(l.Reverses);
			w.Bool(l.RunsDown);
			w.Int(l.FromRail);
			w.Double(l.FromPosition);
			w.Int(l.ToRail);
			w.Double(l.ToPosition);
			w.Double(l.TrainMetres);
			w.Bytes(ConsistFitRecord(l.Fit));
			List<ConsistPointData> path = Some(l.Path, 64);
			w.Int(path.Count);
			foreach (ConsistPointData point in path) { w.Int(point.Rail); w.Double(point.Position); }
			w.Byte((byte)l.Status);
			w.Long(l.StartedUnixMs);
			w.Long(l.DoneUnixMs);
			return w.ToArray();
		}
		/// <summary>
		/// Reads a leg back. A path count outside 0..64 returns null. The leg status is cast
		/// without validation.
		/// </summary>
		private static ConsistLegData ConsistLegRecord(byte[] bytes)
		{
			if (bytes == null) return null;
			PayloadReader r = new PayloadReader(bytes);
			ConsistLegData l = new ConsistLegData();
			l.Route = UncoupleRoute(r.Bytes());
			l.Label = r.String() ?? string.Empty;
			l.Reverses = r.Bool();
			l.RunsDown = r.Bool();
			l.FromRail = r.Int();
			l.FromPosition = r.HasMore ? r.Double() : double.NaN;
			l.ToRail = r.Int();
			l.ToPosition = r.HasMore ? r.Double() : double.NaN;
			l.TrainMetres = r.HasMore ? r.Double() : double.NaN;
			l.Fit = ConsistFitRecord(r.Bytes());
			int path = r.Int();
			if (path < 0 || path > 64) return null;
			// Each point uses a fixed int plus double layout, so the count read above fully
			// determines how many bytes this loop consumes.
			for (int i = 0; i < path; i++) l.Path.Add(new ConsistPointData { Rail = r.Int(), Position = r.Double() });
			l.Status = (ConsistStepStatus)r.Byte();
			l.StartedUnixMs = r.Long();
			l.DoneUnixMs = r.Long();
			return l;
		}
		/// <summary>
		/// Encodes a fit check, or returns null for a null fit, which the leg writer then nests as
		/// a null blob.
		/// </summary>
		private static byte[] ConsistFitRecord(ConsistFitData f)
		{
			if (f == null) return null;
			PayloadWriter w = new PayloadWriter();
			w.String(f.What);
			w.Int(f.Rail);
			w.Double(f.Low);
			w.Double(f.High);
			w.String(f.LowBound);
			w.String(f.HighBound);
			w.Double(f.TrainMetres);
			w.Int(f.TrainCars);
			w.Int(f.CoupledCars);
			w.Double(f.MarginMetres);
			w.Bool(f.Fits);
			return w.ToArray();
		}
		/// <summary>
		/// Rebuilds a fit check. The numeric fields use -1, NaN, or a fixed margin when no data
		/// remains, while the car counts and the Fits flag are always read.
		/// </summary>
		private static ConsistFitData ConsistFitRecord(byte[] bytes)
		{
			if (bytes == null) return null;
			PayloadReader r = new PayloadReader(bytes);
			return new ConsistFitData
			{
				What = r.String() ?? string.Empty,
				Rail = r.HasMore ? r.Int() : -1,
				Low = r.HasMore ? r.Double() : double.NaN,
				High = r.HasMore ? r.Double() : double.NaN,
				LowBound = r.String() ?? string.Empty,
				HighBound = r.String() ?? string.Empty,
				TrainMetres = r.HasMore ? r.Double() : double.NaN,
				TrainCars = r.Int(),
				CoupledCars = r.Int(),
				MarginMetres = r.HasMore ? r.Double() : 15.0,
				Fits = r.Bool()
			};
		}
		/// <summary>
		/// Encodes a protection request, with its signals written inline through
		/// WriteProtectionSignals. The request must not be null.
		/// </summary>
		private static byte[] ConsistRequestRecord(ConsistRequestData x)
		{
			PayloadWriter w = new PayloadWriter();
			w.Int(x.Id);
			w.Byte((byte)x.Kind);
			w.Int(x.Step);
			w.Int(x.Leg);
			w.Int(x.Rail);
			w.Double(x.Low);
			w.Double(x.High);
			w.String(x.ConnectionId);
			WriteProtectionSignals(w, x.Signals);
			w.Int(x.OtherTrainId);
			w.String(x.OtherTrainName);
			w.String(x.Why);
			w.Byte((byte)x.State);
			w.Byte((byte)x.Mode);
			w.String(x.By);
			w.Long(x.RequestedUnixMs);
			w.Long(x.AnsweredUnixMs);
			w.Long(x.RestoredUnixMs);
			return w.ToArray();
		}
		/// <summary>
		/// Decodes a request. It returns null when only the id is present, when the signal list is
		/// malformed, or when Kind is undefined. State and Mode are cast without checks.
		/// </summary>
		private static ConsistRequestData ConsistRequestRecord(byte[] bytes)
		{
			if (bytes == null) return null;
			PayloadReader r = new PayloadReader(bytes);
			ConsistRequestData x = new ConsistRequestData();
			x.Id = r.Int();
			if (!r.HasMore) return null;
			x.Kind = (ConsistRequestKind)r.Byte();
			x.Step = r.HasMore ? r.Int() : -1;
			x.Leg = r.HasMore ? r.Int() : -1;
			x.Rail = r.HasMore ? r.Int() : -1;
			x.Low = r.HasMore ? r.Double() : double.NaN;
			x.High = r.HasMore ? r.Double() : double.NaN;
			x.ConnectionId = r.String() ?? string.Empty;
			// Signals are inline rather than a nested blob, so a bad signal count leaves the
			// reader misaligned, and the request is abandoned.
			if (!ReadProtectionSignals(r, out x.Signals)) return null;
			x.OtherTrainId = r.HasMore ? r.Int() : -1;
			x.OtherTrainName = r.String() ?? string.Empty;
			x.Why = r.String() ?? string.Empty;
			x.State = (ConsistRequestState)r.Byte();
			x.Mode = (ConsistProtectionMode)r.Byte();
			x.By = r.String() ?? string.Empty;
			x.RequestedUnixMs = r.Long();
			x.AnsweredUnixMs = r.Long();
			x.RestoredUnixMs = r.Long();
			if (!Enum.IsDefined(typeof(ConsistRequestKind), x.Kind)) return null;
			return x;
		}
		/// <summary>
		/// Writes at most 1024 links as unsigned values, with negatives clamped to 0. A null array
		/// is written as a count of 0.
		/// </summary>
		private static void WritePermanentLinks(PayloadWriter w, int[] links)
		{
			int n = links == null ? 0 : Math.Min(links.Length, 1024);
			w.UInt((uint)n);
			for (int i = 0; i < n; i++)
				w.UInt((uint)Math.Max(0, links[i]));
		}
		/// <summary>
		/// A count of 0 or above 1024 returns null, so a null or empty array written by
		/// WritePermanentLinks reads back as null. Each link is clamped to at most 1024.
		/// </summary>
		private static int[] ReadPermanentLinks(PayloadReader r)
		{
			uint n = r.UInt();
			if (n == 0 || n > 1024u)
				return null;
			int[] links = new int[n];
			for (int i = 0; i < n; i++)
				links[i] = (int)Math.Min(r.UInt(), 1024u);
			return links;
		}
		/// <summary>
		/// A null valve is written as a default EndValveData, so the reader always finds the full
		/// field set.
		/// </summary>
		private static void WriteValve(PayloadWriter w, EndValveData valve)
		{
			EndValveData copy = valve ?? new EndValveData();
			w.Int(copy.CarIndex);
			w.Bool(copy.CarRearEnd);
			w.Byte((byte)copy.State);
			w.String(copy.By);
			w.Long(copy.UnixMs);
			w.Byte((byte)copy.Override);
			w.String(copy.OverrideBy);
			w.Long(copy.OverrideUnixMs);
		}
		/// <summary>
		/// The rear argument is the fallback for CarRearEnd when the data ends after the car index.
		/// Undefined State or Override values are replaced with Closed and None rather than failing
		/// the read.
		/// </summary>
		private static EndValveData ReadValve(PayloadReader r, bool rear)
		{
			EndValveData valve = new EndValveData { CarRearEnd = rear };
			valve.CarIndex = r.HasMore ? r.Int() : -1;
			if (r.HasMore) valve.CarRearEnd = r.Bool();
			valve.State = (EndValveState)r.Byte();
			if (!Enum.IsDefined(typeof(EndValveState), valve.State)) valve.State = EndValveState.Closed;
			valve.By = r.String() ?? string.Empty;
			valve.UnixMs = r.Long();
			valve.Override = (EndValveOverride)r.Byte();
			if (!Enum.IsDefined(typeof(EndValveOverride), valve.Override)) valve.Override = EndValveOverride.None;
			valve.OverrideBy = r.String() ?? string.Empty;
			valve.OverrideUnixMs = r.Long();
			return valve;
		}
		/// <summary>
		/// Writes the count plus one, so 0 marks a null array and 1 marks an empty one. Only the
		/// first 1024 entries are written; indices from 1024 up are carried by
		/// WriteScopedCarNumbers.
		/// </summary>
		private static void WriteCarNumbers(PayloadWriter w, string[] numbers)
		{
			if (numbers == null) { w.UInt(0); return; }
			int n = Math.Min(numbers.Length, 1024);
			// When the array is longer than the dense limit, trailing empty names inside the first
			// 1024 are trimmed. For example, 2000 entries with slots 1022 and 1023 empty gives n =
			// 1022, so 1023 is written.
			if (numbers.Length > 1024)
				while (n > 0 && string.IsNullOrEmpty(numbers[n - 1])) n--;
			w.UInt((uint)(n + 1));
			for (int i = 0; i < n; i++) w.String(numbers[i]);
		}
		/// <summary>
		/// Writes only the non-empty names at indices 1024 through 65535, as a count followed by
		/// (index, name) pairs. For example, a single name at index 1500 writes 1, then 1500, then
		/// the name.
		/// </summary>
		private static void WriteScopedCarNumbers(PayloadWriter w, string[] numbers)
		{
			const int Dense = 1024;
			const int ScopedLimit = 65536;
			int n = numbers == null ? 0 : Math.Min(numbers.Length, ScopedLimit);
			List<int> named = new List<int>();
			for (int i = Dense; i < n; i++)
				if (!string.IsNullOrEmpty(numbers[i])) named.Add(i);
			w.UInt((uint)named.Count);
			foreach (int index in named)
			{
				w.UInt((uint)index);
				w.String(numbers[index]);
			}
		}
		/// <summary>
		/// Merges scoped names into the array produced by ReadCarNumbers. A count of 0 or above the
		/// limit returns the input unchanged. Pairs with an index below 1024, an index at or past
		/// the limit, or an empty name are consumed but skipped.
		/// </summary>
		private static string[] ReadScopedCarNumbers(PayloadReader r, string[] numbers)
		{
			uint count = r.UInt();
			const int ScopedLimit = 65536;
			if (count == 0 || count > ScopedLimit) return numbers;
			List<KeyValuePair<int, string>> named = new List<KeyValuePair<int, string>>();
			for (uint i = 0; i < count; i++)
			{
				uint index = r.UInt();
				string number = r.String();
				if (index < 1024u || index >= ScopedLimit || string.IsNullOrEmpty(number))
					continue;
				named.Add(new KeyValuePair<int, string>((int)index, number));
			}
			if (named.Count == 0) return numbers;
			int newLength = 0;
			foreach (KeyValuePair<int, string> item in named) newLength = Math.Max(newLength, item.Key + 1);
			// The result grows to the highest named index plus one. For example, a 1024-long input
			// with a name at 1500 becomes 1501 long, with the original entries copied first and
			// the gaps left null.
			string[] result = new string[Math.Max(numbers == null ? 0 : numbers.Length, newLength)];
			if (numbers != null) Array.Copy(numbers, result, numbers.Length);
			foreach (KeyValuePair<int, string> item in named) result[item.Key] = item.Value;
			return result;
		}
		private static string[] ReadCarNumbers(PayloadReader r)
		{
			uint count = r.UInt();
			// Reverses the plus-one count from WriteCarNumbers: 0 gives null, 1 gives an empty
			// array, and anything implying more than 1024 names is rejected. Checking 0 first
			// keeps count - 1 from wrapping.
			if (count == 0 || count - 1 > 1024u) return null;
			string[] numbers = new string[(int)count - 1];
			for (int i = 0; i < numbers.Length; i++) numbers[i] = r.String();
			return numbers;
		}
		/// <summary>
		/// Encodes a train through PayloadRegistry and discards the payload id. A null train or a
		/// failed encode yields null.
		/// </summary>
		private static byte[] NestedTrainData(TrainData train)
		{
			if (train == null) return null;
			byte[] bytes;
			PayloadId id;
			return PayloadRegistry.TryEncode(train, out id, out bytes) ? bytes : null;
		}
		private static TrainData NestedTrainData(byte[] bytes)
		{
			return bytes == null ? null : PayloadRegistry.Decode<TrainData>(bytes);
		}
		private static void WriteClient(PayloadWriter w, ClientData d)
		{
			w.Int(d.ID);
			w.Enum(d.Type);
		}
		private static ClientData ReadClient(PayloadReader r)
		{
			return new ClientData { ID = r.Int(), Type = r.Enum<ClientType>() };
		}
		/// <summary>
		/// A leading flag distinguishes a null client from one that is present. ReadClientOrNull
		/// reads the same flag first.
		/// </summary>
		private static void WriteClientOrNull(PayloadWriter w, ClientData d)
		{
			if (d == null) { w.Bool(false); return; }
			w.Bool(true);
			WriteClient(w, d);
		}
		private static ClientData ReadClientOrNull(PayloadReader r)
		{
			return r.Bool() ? ReadClient(r) : null;
		}
		/// <summary>
		/// Writes a presence flag, the journey header, and each step inline. Null steps are written
		/// as default steps so the count stays accurate.
		/// </summary>
		private static void WriteJourney(PayloadWriter w, AiJourneyData d)
		{
			if (d == null) { w.Bool(false); return; }
			w.Bool(true);
			w.String(d.TfoId);
			w.String(d.Name);
			w.Int(d.RailIndex);
			w.Bool(d.RunsDown);
			w.Byte((byte)d.End);
			List<AiJourneyStepData> steps = d.Steps ?? new List<AiJourneyStepData>();
			w.Int(steps.Count);
			foreach (AiJourneyStepData raw in steps)
			{
				AiJourneyStepData s = raw ?? new AiJourneyStepData();
				w.Int(s.Id);
				w.Int(s.RailIndex);
				w.Double(s.Position);
				w.Byte((byte)s.Kind);
				w.Double(s.MaxSpeedKph);
				w.Double(s.DwellSeconds);
				w.Byte((byte)s.Doors);
				w.Bool(s.WaitForDispatcher);
				w.Bool(s.Horn);
				w.String(s.Label);
			}
		}
		/// <summary>
		/// The return value separates a malformed journey (false) from an absent one (true with a
		/// null journey). Absence means either a false flag or no remaining data. Only a step count
		/// outside 0..1024 is treated as malformed.
		/// </summary>
		private static bool ReadJourney(PayloadReader r, out AiJourneyData journey)
		{
			journey = null;
			if (!r.HasMore || !r.Bool()) return true;
			AiJourneyData d = new AiJourneyData();
			d.TfoId = r.String() ?? string.Empty;
			d.Name = r.String() ?? string.Empty;
			d.RailIndex = r.Int();
			d.RunsDown = r.Bool();
			d.End = (AiJourneyEnd)r.Byte();
			int n = r.Int();
			if (n < 0 || n > 1024) return false;
			for (int i = 0; i < n; i++)
			{
				d.Steps.Add(new AiJourneyStepData
				{
					Id = r.Int(),
					RailIndex = r.Int(),
					Position = r.Double(),
					Kind = (AiJourneyStepKind)r.Byte(),
					MaxSpeedKph = r.Double(),
					DwellSeconds = r.Double(),
					Doors = (AiJourneyDoors)r.Byte(),
					WaitForDispatcher = r.Bool(),
					Horn = r.Bool(),
					Label = r.String() ?? string.Empty
				});
			}
			journey = d;
			return true;
		}
		/// <summary>
		/// When no connection id is non-empty, a 0 count is written, so the reader leaves the
		/// journey untouched.
		/// </summary>
		private static void WriteConnectionIds(PayloadWriter w, AiJourneyData journey)
		{
			List<string> ids = AiJourneys.ConnectionIds(journey);
			if (!ids.Exists(id => !string.IsNullOrEmpty(id))) { w.Int(0); return; }
			w.Int(ids.Count);
			foreach (string id in ids) w.String(id);
		}
		/// <summary>
		/// A 0 count succeeds without calling TakeConnectionIds. Otherwise the ids are handed over,
		/// and its result decides success.
		/// </summary>
		private static bool ReadConnectionIds(PayloadReader r, AiJourneyData journey)
		{
			int n = r.Int();
			if (n == 0) return true;
			if (n < 0 || n > 1024) return false;
			List<string> ids = new List<string>(n);
			for (int i = 0; i < n; i++) ids.Add(r.String() ?? string.Empty);
			return AiJourneys.TakeConnectionIds(journey, ids);
		}
		/// <summary>
		/// A null list writes a 0 count, and null entries are written as default signals so the
		/// count and the entries match.
		/// </summary>
		private static void WriteProtectionSignals(PayloadWriter w, List<ProtectionSignalData> signals)
		{
			signals = signals ?? new List<ProtectionSignalData>();
			w.Int(signals.Count);
			foreach (ProtectionSignalData raw in signals)
			{
				ProtectionSignalData s = raw ?? new ProtectionSignalData();
				w.Int(s.Section);
				w.Double(s.Position);
				w.Byte((byte)s.Aspect);
				w.Bool(s.Extended);
				w.Byte((byte)s.Role);
			}
		}
		/// <summary>
		/// Signals always comes back as a list, possibly partly filled, even when false is returned
		/// for a count outside 0..1024.
		/// </summary>
		private static bool ReadProtectionSignals(PayloadReader r, out List<ProtectionSignalData> signals)
		{
			signals = new List<ProtectionSignalData>();
			int count = r.Int();
			if (count < 0 || count > 1024) return false;
			for (int i = 0; i < count; i++)
				signals.Add(new ProtectionSignalData
				{
					Section = r.Int(),
					Position = r.Double(),
					Aspect = (ProtectionAspect)r.Byte(),
					Extended = r.Bool(),
					Role = (ProtectionRole)r.Byte()
				});
			return true;
		}
		/// <summary>
		/// Writes a 0 count when the journey or its protection list is null or empty. Each
		/// protection is followed by its own inline signal list.
		/// </summary>
		private static void WriteProtections(PayloadWriter w, AiJourneyData journey)
		{
			List<AiJourneyProtectionData> protections = journey?.Protections;
			if (protections == null || protections.Count == 0) { w.Int(0); return; }
			w.Int(protections.Count);
			foreach (AiJourneyProtectionData raw in protections)
			{
				AiJourneyProtectionData p = raw ?? new AiJourneyProtectionData();
				w.Int(p.Id);
				w.String(p.Label);
				w.Double(p.TriggerPosition);
				w.Double(p.ReleasePosition);
				WriteProtectionSignals(w, p.Signals);
			}
		}
		/// <summary>
		/// A non-zero count with a null journey is rejected, as is any protection whose signals
		/// fail to read. Protections are assigned only after all of them have been parsed, so a
		/// failure leaves the journey's existing list in place.
		/// </summary>
		private static bool ReadProtections(PayloadReader r, AiJourneyData journey)
		{
			int count = r.Int();
			if (count == 0) return true;
			if (count < 0 || count > 1024 || journey == null) return false;
			List<AiJourneyProtectionData> protections = new List<AiJourneyProtectionData>(count);
			for (int i = 0; i < count; i++)
			{
				AiJourneyProtectionData p = new AiJourneyProtectionData
				{
					Id = r.Int(),
					Label = r.String() ?? string.Empty,
					TriggerPosition = r.Double(),
					ReleasePosition = r.Double()
				};
				if (!ReadProtectionSignals(r, out p.Signals)) return false;
				protections.Add(p);
			}
			journey.Protections = protections;
			return true;
		}
		/// <summary>
		/// Each action's command is nested as a registry-encoded blob. Journey is cleared on the
		/// value returned by Copy, so the nested command is encoded without a journey. A failed
		/// encode writes a null blob.
		/// </summary>
		private static void WriteJourneyActions(PayloadWriter w, AiJourneyData journey)
		{
			List<AiJourneyActionData> actions = journey?.Actions;
			if (actions == null || actions.Count == 0) { w.Int(0); return; }
			w.Int(actions.Count);
			foreach (AiJourneyActionData raw in actions)
			{
				AiJourneyActionData action = raw ?? new AiJourneyActionData();
				w.Int(action.Step);
				w.Byte((byte)action.When);
				// A missing command is encoded as a default AiCommandData, so every action still
				// carries a blob.
				AiCommandData cmd = action.Command?.Copy() ?? new AiCommandData();
				cmd.Journey = null;
				byte[] bytes;
				PayloadId id;
				w.Bytes(PayloadRegistry.TryEncode(cmd, out id, out bytes) ? bytes : null);
			}
		}
		/// <summary>
		/// Writes each instruction with its places and blocks as inline counted lists. Null
		/// instructions, lists and blocks are replaced with defaults so the counts stay consistent.
		/// </summary>
		private static void WriteSpecialInstructions(PayloadWriter w, List<SpecialInstructionData> instructions)
		{
			instructions = instructions ?? new List<SpecialInstructionData>();
			w.Int(instructions.Count);
			foreach (SpecialInstructionData raw in instructions)
			{
				SpecialInstructionData instruction = raw ?? new SpecialInstructionData();
				w.String(instruction.Id);
				w.String(instruction.Name);
				w.Int(instruction.Priority);
				w.Byte((byte)instruction.Scope);
				w.Byte((byte)instruction.Direction);
				List<int> places = instruction.Places ?? new List<int>();
				w.Int(places.Count);
				foreach (int rail in places) w.Int(rail);
				w.Double(instruction.FromPosition);
				w.Double(instruction.ToPosition);
				List<SpecialInstructionBlockData> blocks = instruction.Blocks ?? new List<SpecialInstructionBlockData>();
				w.Int(blocks.Count);
				foreach (SpecialInstructionBlockData rawBlock in blocks)
				{
					SpecialInstructionBlockData block = rawBlock ?? new SpecialInstructionBlockData();
					w.Byte((byte)block.Type);
					w.Int(block.Parent);
					// What is written as a raw byte, and ReadSpecialInstructions reads it back
					// unchanged.
					w.Byte(block.What);
					w.Byte((byte)block.Subject);
					w.Byte((byte)block.Compare);
					w.Byte((byte)block.Point);
					w.Double(block.Offset);
					w.Byte((byte)block.ToPoint);
					w.Double(block.ToOffset);
					w.Double(block.Value);
					w.Double(block.Value2);
					w.Double(block.Position);
					w.Double(block.ToPosition);
					w.Int(block.Number);
					w.Byte((byte)block.Distribution);
					w.String(block.Text);
				}
			}
		}
		/// <summary>
		/// Each journey's command is nested as a registry blob. Its SpecialInstructions and
		/// SpecialJourneys are emptied first, so the nested command carries neither list.
		/// </summary>
		private static void WriteSpecialJourneys(PayloadWriter w, List<SpecialJourneyData> journeys)
		{
			journeys = journeys ?? new List<SpecialJourneyData>();
			w.Int(journeys.Count);
			foreach (SpecialJourneyData raw in journeys)
			{
				SpecialJourneyData journey = raw ?? new SpecialJourneyData();
				w.String(journey.InstructionId);
				w.Int(journey.Block);
				w.String(journey.TemplateId);
				AiCommandData cmd = journey.Command?.Copy() ?? new AiCommandData();
				cmd.SpecialInstructions = new List<SpecialInstructionData>();
				cmd.SpecialJourneys = new List<SpecialJourneyData>();
				byte[] bytes;
				PayloadId id;
				w.Bytes(PayloadRegistry.TryEncode(cmd, out id, out bytes) ? bytes : null);
			}
		}
		/// <summary>
		/// A journey whose command blob is null or fails to decode rejects the whole list, as does
		/// a count outside 0..1024.
		/// </summary>
		private static bool ReadSpecialJourneys(PayloadReader r, out List<SpecialJourneyData> journeys)
		{
			journeys = new List<SpecialJourneyData>();
			int count = r.Int();
			if (count == 0) return true;
			if (count < 0 || count > 1024) return false;
			for (int i = 0; i < count; i++)
			{
				SpecialJourneyData journey = new SpecialJourneyData
				{
					InstructionId = r.String() ?? string.Empty,
					Block = r.Int(),
					TemplateId = r.String() ?? string.Empty
				};
				byte[] bytes = r.Bytes();
				journey.Command = bytes == null ? null : PayloadRegistry.Decode<AiCommandData>(bytes);
				if (journey.Command == null) return false;
				journeys.Add(journey);
			}
			return true;
		}
		/// <summary>
		/// Reads instructions in writer order. A count outside 0..1024 for instructions, places or
		/// blocks returns false. The enum casts are not validated.
		/// </summary>
		private static bool ReadSpecialInstructions(PayloadReader r, out List<SpecialInstructionData> instructions)
		{
			instructions = new List<SpecialInstructionData>();
			int count = r.Int();
			if (count == 0) return true;
			if (count < 0 || count > 1024) return false;
			for (int i = 0; i < count; i++)
			{
				SpecialInstructionData instruction = new SpecialInstructionData
				{
					Id = r.String() ?? string.Empty,
					Name = r.String() ?? string.Empty,
					Priority = r.Int(),
					Scope = (SpecialScope)r.Byte(),
					Direction = (SpecialDirection)r.Byte()
				};
				int places = r.Int();
				if (places < 0 || places > 1024) return false;
				for (int p = 0; p < places; p++) instruction.Places.Add(r.Int());
				instruction.FromPosition = r.Double();
				instruction.ToPosition = r.Double();
				int blocks = r.Int();
				if (blocks < 0 || blocks > 1024) return false;
				for (int b = 0; b < blocks; b++)
				{
					instruction.Blocks.Add(new SpecialInstructionBlockData
					{
						Type = (SpecialBlockType)r.Byte(),
						Parent = r.Int(),
						What = r.Byte(),
						Subject = (SpecialSubject)r.Byte(),
						Compare = (SpecialCompare)r.Byte(),
						Point = (SpecialPoint)r.Byte(),
						Offset = r.Double(),
						ToPoint = (SpecialPoint)r.Byte(),
						ToOffset = r.Double(),
						Value = r.Double(),
						Value2 = r.Double(),
						Position = r.Double(),
						ToPosition = r.Double(),
						Number = r.Int(),
						Distribution = (SpecialDistribution)r.Byte(),
						Text = r.String() ?? string.Empty
					});
				}
				instructions.Add(instruction);
			}
			return true;
		}
	}
}
