/*
 * Converts the coupling records to and from byte arrays through PayloadWriter and PayloadReader:
 * coupler profiles, adapter types, fitted adapter ends, coupling verdicts, per-end status,
 * uncoupling settings, and uncouple and recouple instructions. Each record has a writer overload
 * that takes the object and a reader overload that takes bytes, and the reader must consume fields
 * in exactly the order the writer emitted them. Larger records nest smaller ones as byte blocks:
 * an end status carries a verdict, and a recouple carries a verdict, two end statuses,
 * measurements and a route. Routes are trimmed AI commands encoded through PayloadRegistry.
 * Readers replace undefined enum bytes with fallbacks and return null for records that lack
 * identifying fields or carry out-of-range counts.
 */
using System;
using System.Collections.Generic;

namespace Multiplayer.Data.Binary
{
    /// <summary>Split partial serializer: coupler profiles, adapters, end status, settings, uncoupling and recoupling.</summary>
    internal static partial class PayloadSerializers
    {
        /// <summary>Records are bounded as well as frame bytes; one damaged count cannot allocate forever.</summary>
        private static void CouplerRecords<T>(PayloadWriter w, List<T> list, int most, Func<T, byte[]> record) where T : class
        {
            // Nulls are filtered and the cap is applied before the count is written, so the count
            // always matches the number of blocks that follow. For example, five items with one
            // null and most 3 write a count of 3 and the first three non-null items.
            var keep = new List<T>();
            // A null list is treated as empty and writes a count of 0.
            foreach (var item in list ?? new List<T>()) { if (item != null && keep.Count < most) keep.Add(item); }
            w.Int(keep.Count);
            // Each record goes out as its own byte block, so the reader can hand every block to
            // the matching decoder separately.
            foreach (var item in keep) w.Bytes(record(item));
        }

        /// <summary>
        /// Reads what the writer overload above produced, with the same cap, and returns the
        /// decoded records.
        /// </summary>
        private static List<T> CouplerRecords<T>(PayloadReader r, int most, Func<byte[], T> record) where T : class
        {
            // A payload that ends before this field yields an empty list, not null. A sender that
            // never wrote the field therefore reads as having no records.
            if (!r.HasMore) return new List<T>();
            int n = r.Int();
            // A negative or oversized count rejects the whole collection with null, which differs
            // from the empty-list result above. Callers have to treat null as a damaged field.
            if (n < 0 || n > most) return null;
            var list = new List<T>();
            for (int i = 0; i < n; i++)
            {
                // Every block is consumed even if its decoder rejects it, so the reader stays
                // aligned for the next block.
                var item = record(r.Bytes());
                // Rejected records are dropped, so the returned list can be shorter than n.
                if (item != null) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Collections replace only when their count is present. -1 means
        /// "this endpoint did not send this field", not "empty".
        /// A present empty list is authoritative and distinct from that wire
        /// value.
        /// </summary>
        private static List<T> CouplerRecordsOrNone<T>(PayloadReader r, int most, Func<byte[], T> record, out bool bad) where T : class
        {
            // bad is cleared first so that every early return leaves it defined.
            bad = false;
            // Running out of payload is treated like the -1 marker: the field was not sent, and
            // bad stays false.
            if (!r.HasMore) return null;
            int n = r.Int();
            // -1 is tested before the range check so that the absent marker is not flagged as
            // damage.
            if (n == -1) return null;
            // Any other negative count, or one above most, sets bad. Both this case and the absent
            // case return null, and only bad tells them apart.
            if (n < 0 || n > most) { bad = true; return null; }
            var list = new List<T>();
            for (int i = 0; i < n; i++)
            {
                // As in CouplerRecords, a rejected block is still consumed and then skipped.
                var item = record(r.Bytes());
                if (item != null) list.Add(item);
            }
            return list;
        }

        // ---- CouplerProfile (a few short strings, written as a small record) ----

        private static byte[] CouplerProfileRecord(CouplerProfileData p)
        {
            // The order of fields here is the wire layout that the reader overload below must
            // mirror. Source goes out as a single byte.
            var w = new PayloadWriter();
            w.String(p.TrainModel);
            w.String(p.Mechanical);
            w.String(p.Pneumatic);
            w.String(p.Electrical);
            w.Byte((byte)p.Source);
            w.String(p.By);
            w.Long(p.UnixMs);
            return w.ToArray();
        }

        /// <summary>
        /// Turns a null string into an empty one, repairs an undefined source, and rejects a
        /// profile that has no train model.
        /// </summary>
        private static CouplerProfileData CouplerProfileRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var p = new CouplerProfileData
            {
                TrainModel = r.String() ?? string.Empty,
                Mechanical = r.String() ?? string.Empty,
                Pneumatic = r.String() ?? string.Empty,
                Electrical = r.String() ?? string.Empty,
                Source = (CouplerProfileSource)r.Byte(),
                By = r.String() ?? string.Empty,
                UnixMs = r.Long(),
            };
            // An undefined source byte falls back to Folder instead of keeping an arbitrary cast
            // value.
            if (!Enum.IsDefined(typeof(CouplerProfileSource), p.Source)) p.Source = CouplerProfileSource.Folder;
            // An empty TrainModel, including one read as null, makes the profile null. The list
            // readers then drop it.
            return p.TrainModel.Length == 0 ? null : p;
        }

        // ---- CouplerAdapterType (like the profile it is a few short strings,
        // written as a small record) ----

        private static byte[] CouplerAdapterTypeRecord(CouplerAdapterTypeData a)
        {
            // The adapter type uses the same string-and-timestamp pattern as the profile.
            // Pneumatic and Electrical are flags here, not type strings.
            var w = new PayloadWriter();
            w.String(a.Key);
            w.String(a.Name);
            w.String(a.MechanicalA);
            w.String(a.MechanicalB);
            w.Bool(a.Pneumatic);
            w.Bool(a.Electrical);
            w.String(a.By);
            w.Long(a.UnixMs);
            return w.ToArray();
        }

        /// <summary>
        /// Has no enum to repair and no rejection rule, so an adapter type with an empty Key still
        /// decodes to a record.
        /// </summary>
        private static CouplerAdapterTypeData CouplerAdapterTypeRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            return new CouplerAdapterTypeData
            {
                Key = r.String() ?? string.Empty,
                Name = r.String() ?? string.Empty,
                MechanicalA = r.String() ?? string.Empty,
                MechanicalB = r.String() ?? string.Empty,
                Pneumatic = r.Bool(),
                Electrical = r.Bool(),
                By = r.String() ?? string.Empty,
                UnixMs = r.Long(),
            };
        }

        // ---- CouplerAdapterEnd, the coupling verdict and CouplerEndStatus,
        // which nests a coupling verdict. ----

        private static byte[] CouplerAdapterEndRecord(CouplerAdapterEndData a)
        {
            // TrainId and CarKey lead the record, and the reader guards exactly these two with
            // HasMore.
            var w = new PayloadWriter();
            w.Int(a.TrainId);
            w.Int(a.CarKey);
            w.Bool(a.CarRearEnd);
            w.Byte((byte)a.Place);
            w.String(a.AdapterKey);
            w.String(a.AdapterName);
            w.String(a.MechanicalA);
            w.String(a.MechanicalB);
            w.Bool(a.Pneumatic);
            w.Bool(a.Electrical);
            w.Bool(a.Installed);
            w.Bool(a.Locked);
            w.Byte((byte)a.Pending);
            w.String(a.PendingBy);
            w.Long(a.PendingStartedUnixMs);
            w.Long(a.PendingDueUnixMs);
            w.String(a.By);
            w.Long(a.UnixMs);
            w.String(a.LockBy);
            w.Long(a.LockUnixMs);
            return w.ToArray();
        }

        /// <summary>
        /// Decodes a fitted adapter end, repairing its two enums and rejecting it when either id is
        /// missing.
        /// </summary>
        private static CouplerAdapterEndData CouplerAdapterEndRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            // TrainId and CarKey default to -1 only when the payload has already ended. For
            // example, an empty block sets both to -1, and the end is rejected further down.
            var a = new CouplerAdapterEndData
            {
                TrainId = r.HasMore ? r.Int() : -1,
                CarKey = r.HasMore ? r.Int() : -1,
                CarRearEnd = r.Bool(),
                Place = (CouplerAdapterPlace)r.Byte(),
                AdapterKey = r.String() ?? string.Empty,
                AdapterName = r.String() ?? string.Empty,
                MechanicalA = r.String() ?? string.Empty,
                MechanicalB = r.String() ?? string.Empty,
                Pneumatic = r.Bool(),
                Electrical = r.Bool(),
                Installed = r.Bool(),
                Locked = r.Bool(),
                Pending = (CouplerAdapterAction)r.Byte(),
                PendingBy = r.String() ?? string.Empty,
                PendingStartedUnixMs = r.Long(),
                PendingDueUnixMs = r.Long(),
                By = r.String() ?? string.Empty,
                UnixMs = r.Long(),
                LockBy = r.String() ?? string.Empty,
                LockUnixMs = r.Long(),
            };
            // An undefined place becomes Unknown and an undefined pending action becomes None, so
            // later code sees only declared values.
            if (!Enum.IsDefined(typeof(CouplerAdapterPlace), a.Place)) a.Place = CouplerAdapterPlace.Unknown;
            if (!Enum.IsDefined(typeof(CouplerAdapterAction), a.Pending)) a.Pending = CouplerAdapterAction.None;
            // A negative train id or car key returns null, whether the sender wrote it or the
            // payload ran out.
            return a.TrainId < 0 || a.CarKey < 0 ? null : a;
        }

        private static byte[] CouplingVerdictRecord(CouplingVerdictData v)
        {
            // A null verdict produces null bytes. CouplerEndStatusRecord and RecoupleRecord pass
            // that straight to Bytes.
            if (v == null) return null;
            var w = new PayloadWriter();
            // Own and other values are paired per subsystem (model, mechanical, pneumatic,
            // electrical), followed by the results, the adapter details and the message strings.
            w.String(v.OwnModel);
            w.String(v.OtherModel);
            w.String(v.OwnMechanical);
            w.String(v.OtherMechanical);
            w.String(v.OwnPneumatic);
            w.String(v.OtherPneumatic);
            w.String(v.OwnElectrical);
            w.String(v.OtherElectrical);
            w.Byte((byte)v.Mechanical);
            w.Bool(v.AdapterRequired);
            w.String(v.AdapterKey);
            w.String(v.AdapterName);
            w.Bool(v.AdapterPneumatic);
            w.Bool(v.AdapterElectrical);
            w.Byte((byte)v.AdapterOn);
            w.Byte((byte)v.Pneumatic);
            w.Byte((byte)v.Electrical);
            w.Byte((byte)v.BrakeConnection);
            w.Bool(v.ValvesOpen);
            w.String(v.Refusal);
            w.String(v.Warning);
            w.String(v.Hint);
            w.String(v.EngineRefusal);
            return w.ToArray();
        }

        /// <summary>
        /// Never rejects a verdict read from non-null bytes. Missing strings become empty and
        /// undefined enums are repaired.
        /// </summary>
        private static CouplingVerdictData CouplingVerdictRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var v = new CouplingVerdictData
            {
                OwnModel = r.String() ?? string.Empty,
                OtherModel = r.String() ?? string.Empty,
                OwnMechanical = r.String() ?? string.Empty,
                OtherMechanical = r.String() ?? string.Empty,
                OwnPneumatic = r.String() ?? string.Empty,
                OtherPneumatic = r.String() ?? string.Empty,
                OwnElectrical = r.String() ?? string.Empty,
                OtherElectrical = r.String() ?? string.Empty,
                Mechanical = (MechanicalCompatibility)r.Byte(),
                AdapterRequired = r.Bool(),
                AdapterKey = r.String() ?? string.Empty,
                AdapterName = r.String() ?? string.Empty,
                AdapterPneumatic = r.Bool(),
                AdapterElectrical = r.Bool(),
                AdapterOn = (CouplingSideKind)r.Byte(),
                Pneumatic = (PneumaticCompatibility)r.Byte(),
                Electrical = (ElectricalCompatibility)r.Byte(),
                BrakeConnection = (BrakeConnectionState)r.Byte(),
                ValvesOpen = r.Bool(),
                Refusal = r.String() ?? string.Empty,
                Warning = r.String() ?? string.Empty,
                Hint = r.String() ?? string.Empty,
                EngineRefusal = r.String() ?? string.Empty,
            };
            // Each compatibility result and the brake connection fall back to Unknown, and the
            // adapter side falls back to None. An undefined byte therefore never reaches callers
            // as an undeclared value.
            if (!Enum.IsDefined(typeof(MechanicalCompatibility), v.Mechanical)) v.Mechanical = MechanicalCompatibility.Unknown;
            if (!Enum.IsDefined(typeof(CouplingSideKind), v.AdapterOn)) v.AdapterOn = CouplingSideKind.None;
            if (!Enum.IsDefined(typeof(PneumaticCompatibility), v.Pneumatic)) v.Pneumatic = PneumaticCompatibility.Unknown;
            if (!Enum.IsDefined(typeof(ElectricalCompatibility), v.Electrical)) v.Electrical = ElectricalCompatibility.Unknown;
            if (!Enum.IsDefined(typeof(BrakeConnectionState), v.BrakeConnection)) v.BrakeConnection = BrakeConnectionState.Unknown;
            return v;
        }

        /// <summary>
        /// TrainId is written before End, so the reader's HasMore guard on TrainId sees the start
        /// of the record.
        /// </summary>
        private static byte[] CouplerEndStatusRecord(CouplerEndStatusData s)
        {
            if (s == null) return null;
            var w = new PayloadWriter();
            w.Int(s.TrainId);
            w.Byte((byte)s.End);
            w.Int(s.CarKey);
            w.Bool(s.CarRearEnd);
            w.String(s.Model);
            w.String(s.Mechanical);
            w.String(s.Pneumatic);
            w.String(s.Electrical);
            w.Byte((byte)s.Adapter);
            w.String(s.AdapterKey);
            w.String(s.AdapterName);
            w.Byte((byte)s.Lock);
            w.Byte((byte)s.Pending);
            w.Long(s.PendingDueUnixMs);
            w.Byte((byte)s.Valve);
            w.Int(s.FacingId);
            w.Byte((byte)s.FacingEnd);
            w.Byte((byte)s.Compatibility);
            w.Byte((byte)s.Connection);
            w.String(s.Blocked);
            // Nested as its own byte block; an absent verdict stays absent.
            w.Bytes(CouplingVerdictRecord(s.Verdict));
            return w.ToArray();
        }

        /// <summary>
        /// Decodes a per-end status with its nested verdict and repairs five enums. It rejects only
        /// on TrainId and End.
        /// </summary>
        private static CouplerEndStatusData CouplerEndStatusRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var s = new CouplerEndStatusData
            {
                TrainId = r.HasMore ? r.Int() : -1,
                End = (ConsistEnd)r.Byte(),
                CarKey = r.HasMore ? r.Int() : -1,
                CarRearEnd = r.Bool(),
                Model = r.String() ?? string.Empty,
                Mechanical = r.String() ?? string.Empty,
                Pneumatic = r.String() ?? string.Empty,
                Electrical = r.String() ?? string.Empty,
                Adapter = (CouplerAdapterDisplay)r.Byte(),
                AdapterKey = r.String() ?? string.Empty,
                AdapterName = r.String() ?? string.Empty,
                Lock = (CouplerAdapterLockDisplay)r.Byte(),
                Pending = (CouplerAdapterAction)r.Byte(),
                PendingDueUnixMs = r.Long(),
                Valve = (EndValveState)r.Byte(),
                FacingId = r.HasMore ? r.Int() : -1,
                FacingEnd = (ConsistEnd)r.Byte(),
                Compatibility = (EndCompatibility)r.Byte(),
                Connection = (EndConnectionStatus)r.Byte(),
                Blocked = r.String() ?? string.Empty,
                Verdict = CouplingVerdictRecord(r.Bytes()),
            };
            // Adapter and Lock fall back to NotInstalled, Pending to None, and Compatibility and
            // Connection to Unknown.
            if (!Enum.IsDefined(typeof(CouplerAdapterDisplay), s.Adapter)) s.Adapter = CouplerAdapterDisplay.NotInstalled;
            if (!Enum.IsDefined(typeof(CouplerAdapterLockDisplay), s.Lock)) s.Lock = CouplerAdapterLockDisplay.NotInstalled;
            if (!Enum.IsDefined(typeof(CouplerAdapterAction), s.Pending)) s.Pending = CouplerAdapterAction.None;
            if (!Enum.IsDefined(typeof(EndCompatibility), s.Compatibility)) s.Compatibility = EndCompatibility.Unknown;
            if (!Enum.IsDefined(typeof(EndConnectionStatus), s.Connection)) s.Connection = EndConnectionStatus.Unknown;
            // A status needs a non-negative TrainId and a declared End. A negative CarKey or
            // FacingId does not reject it.
            return s.TrainId < 0 || !Enum.IsDefined(typeof(ConsistEnd), s.End) ? null : s;
        }

        // ---- CouplerSettings (the uncoupling settings and authority role,
        // written as a small record) ----

        private static byte[] CouplerSettingsRecord(CouplerSettingsData s)
        {
            // Role is the last byte, so the reader can apply its fallback after every other field
            // is set.
            if (s == null) return null;
            var w = new PayloadWriter();
            w.Bool(s.Enabled);
            w.Double(s.TugFailurePercent);
            w.Double(s.DelayedFailurePercent);
            w.Int(s.PowerNotch);
            w.Double(s.HazardPercentPerMinute);
            w.String(s.By);
            w.Long(s.UnixMs);
            w.Byte((byte)s.Role);
            return w.ToArray();
        }

        /// <summary>
        /// Decodes the settings block, filling defaults for missing percentages and repairing the
        /// role.
        /// </summary>
        private static CouplerSettingsData CouplerSettingsRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            // An empty block returns default-constructed settings rather than null, unlike most
            // readers in this class.
            var s = new CouplerSettingsData();
            if (!r.HasMore) return s;
            s.Enabled = r.Bool();
            // The three percentages fall back to 3.0, 1.0 and 5.0 only when the payload has ended
            // before them. For example, a block that holds only Enabled yields Tug 3.0, Delayed
            // 1.0 and Hazard 5.0.
            s.TugFailurePercent = r.HasMore ? r.Double() : 3.0;
            s.DelayedFailurePercent = r.HasMore ? r.Double() : 1.0;
            s.PowerNotch = r.Int();
            s.HazardPercentPerMinute = r.HasMore ? r.Double() : 5.0;
            s.By = r.String() ?? string.Empty;
            s.UnixMs = r.Long();
            // An unknown role falls back to none.
            s.Role = (UncouplingAuthorityRole)r.Byte();
            if (!Enum.IsDefined(typeof(UncouplingAuthorityRole), s.Role)) s.Role = UncouplingAuthorityRole.None;
            return s;
        }

        // ---- UncoupleInstruction (its two optional AI routes nest as byte
        // blocks; history is bounded). ----

        private static byte[] UncoupleRecord(UncoupleInstructionData d)
        {
            if (d == null) return null;
            var w = new PayloadWriter();
            // Serial comes first. The reader needs more data after it before it accepts the block
            // as an instruction.
            w.Int(d.Serial);
            w.Int(d.TrainId);
            w.String(d.By);
            w.Long(d.CreatedUnixMs);
            w.Int(d.FrontCar);
            w.Int(d.RearCar);
            w.Int(d.ConsistSequence);
            w.Byte((byte)d.Separate);
            w.Byte((byte)d.LocationKind);
            w.Int(d.StationIndex);
            w.String(d.StationName);
            w.Int(d.SignalSection);
            w.Double(d.TrackPosition);
            w.Int(d.RailIndex);
            w.Byte((byte)d.Execute);
            w.Bool(d.AheadValveOpen);
            w.Bool(d.BehindValveOpen);
            w.Byte((byte)d.RemainingControl);
            // Both routes are nested as blocks through UncoupleRoute, which strips nested
            // operations before encoding.
            w.Bytes(UncoupleRoute(d.RemainingRoute));
            w.Byte((byte)d.SeparatedControl);
            w.Bytes(UncoupleRoute(d.SeparatedRoute));
            w.Int(d.ReservePlayerId);
            w.String(d.ReservePlayerName);
            w.String(d.Label);
            w.Byte((byte)d.Status);
            w.Long(d.StatusUnixMs);
            w.String(d.Detail);
            w.String(d.Reason);
            w.Int(d.HostId);
            w.Double(d.StopPosition);
            w.Int(d.SeparatedId);
            // History keeps at most 16 non-null steps, in list order. The reader rejects any count
            // above 16, so the two limits must change together.
            var history = new List<UncoupleStepData>();
            foreach (var step in d.History ?? new List<UncoupleStepData>())
            {
                if (step != null && history.Count < 16) history.Add(step);
            }
            w.Int(history.Count);
            foreach (var step in history)
            {
                // Steps are written inline as three fields, not as blocks, so a damaged step
                // shifts every field that follows.
                w.Byte((byte)step.Status);
                w.Long(step.UnixMs);
                w.String(step.Detail);
            }
            return w.ToArray();
        }

        /// <summary>
        /// Decodes an uncouple instruction field by field, in writer order, and then validates its
        /// history count and status.
        /// </summary>
        private static UncoupleInstructionData UncoupleRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var d = new UncoupleInstructionData();
            d.Serial = r.Int();
            if (!r.HasMore) return null; // serial alone is not a record
            d.TrainId = r.Int();
            d.By = r.String() ?? string.Empty;
            d.CreatedUnixMs = r.Long();
            // Guarded ids default to -1, and the guarded positions further down default to NaN,
            // whenever the payload ends before them.
            d.FrontCar = r.HasMore ? r.Int() : -1;
            d.RearCar = r.HasMore ? r.Int() : -1;
            d.ConsistSequence = r.Int();
            d.Separate = (UncoupleSide)r.Byte();
            d.LocationKind = (UncoupleLocationKind)r.Byte();
            d.StationIndex = r.HasMore ? r.Int() : -1;
            d.StationName = r.String() ?? string.Empty;
            d.SignalSection = r.HasMore ? r.Int() : -1;
            d.TrackPosition = r.HasMore ? r.Double() : double.NaN;
            d.RailIndex = r.HasMore ? r.Int() : -1;
            d.Execute = (UncoupleExecute)r.Byte();
            d.AheadValveOpen = r.Bool();
            d.BehindValveOpen = r.Bool();
            d.RemainingControl = (UncoupleControl)r.Byte();
            // A null block from Bytes decodes to a null route, so an instruction without a route
            // stays without one.
            d.RemainingRoute = UncoupleRoute(r.Bytes());
            d.SeparatedControl = (UncoupleControl)r.Byte();
            d.SeparatedRoute = UncoupleRoute(r.Bytes());
            d.ReservePlayerId = r.HasMore ? r.Int() : -1;
            d.ReservePlayerName = r.String() ?? string.Empty;
            d.Label = r.String() ?? string.Empty;
            d.Status = (UncoupleStatus)r.Byte();
            d.StatusUnixMs = r.Long();
            d.Detail = r.String() ?? string.Empty;
            d.Reason = r.String() ?? string.Empty;
            d.HostId = r.HasMore ? r.Int() : -1;
            d.StopPosition = r.HasMore ? r.Double() : double.NaN;
            d.SeparatedId = r.HasMore ? r.Int() : -1;
            // The history count is read as the last field.
            int count = r.Int();
            // A count outside 0 to 16 discards the whole instruction, not just its history.
            if (count < 0 || count > 16) return null;
            for (int index = 0; index < count; index++)
            {
                d.History.Add(new UncoupleStepData
                {
                    Status = (UncoupleStatus)r.Byte(),
                    UnixMs = r.Long(),
                    Detail = r.String() ?? string.Empty,
                });
            }
            // Status is checked only after every field has been read. An undefined status rejects
            // the record, while the other enum fields are not repaired here.
            if (!Enum.IsDefined(typeof(UncoupleStatus), d.Status)) return null;
            return d;
        }

        /// <summary>AI route subset: no uncouple, recouple, consist operation, special instructions or journeys.</summary>
        private static byte[] UncoupleRoute(AiCommandData route)
        {
            if (route == null) return null;
            AiCommandData p = route.Copy();
            // Clearing Uncouple, Recouple and ConsistOperation and emptying the special lists
            // means the nested route carries none of these operations.
            p.Uncouple = null;
            p.Recouple = null;
            p.ConsistOperation = null;
            p.SpecialInstructions = new List<SpecialInstructionData>();
            p.SpecialJourneys = new List<SpecialJourneyData>();
            byte[] bytes;
            PayloadId id;
            // The payload id is discarded. A failed encode returns null, which the caller writes
            // as an absent route.
            return PayloadRegistry.TryEncode(p, out id, out bytes) ? bytes : null;
        }

        private static AiCommandData UncoupleRoute(byte[] bytes)
        {
            // Decodes through the registry as an AiCommandData. Null bytes give a null route
            // without calling the registry.
            return bytes == null ? null : PayloadRegistry.Decode<AiCommandData>(bytes);
        }

        // ---- RecoupleInstruction (conditions and history are bounded) ----

        private static byte[] RecoupleRecord(RecoupleData d)
        {
            // Returns null for a null instruction. Otherwise writes fields in the order
            // RecoupleRecord reads them.
            if (d == null) return null;
            var w = new PayloadWriter();
            w.Int(d.Serial);
            w.Int(d.RequesterId);
            w.Int(d.TargetId);
            w.Byte((byte)d.TargetKind);
            w.String(d.By);
            w.Long(d.CreatedUnixMs);
            w.Double(d.ApproachMph);
            w.Byte((byte)d.SignalPermission);
            w.Byte((byte)d.PostControl);
            // The post-coupling route reuses UncoupleRoute, so the same nested operations are
            // stripped from it.
            w.Bytes(UncoupleRoute(d.PostRoute));
            w.String(d.RequesterName);
            w.String(d.TargetName);
            w.String(d.Model);
            w.Long(d.RequestedUnixMs);
            w.String(d.AuthorizedBy);
            w.Long(d.AuthorizedUnixMs);
            w.String(d.BypassBy);
            w.Long(d.BypassUnixMs);
            w.Bool(d.BypassNeeded);
            w.Int(d.BypassSection);
            w.Double(d.BypassSignalPosition);
            w.Bool(d.BypassUsed);
            w.Long(d.BypassRestoredUnixMs);
            w.Byte((byte)d.Status);
            w.Long(d.StatusUnixMs);
            w.String(d.Detail);
            w.String(d.Reason);
            w.Int(d.HostId);
            w.Int(d.CouplingHostId);
            w.Int(d.Attempts);
            w.Double(d.DistanceMetres);
            w.Double(d.RequesterEndPosition);
            w.Double(d.TargetEndPosition);
            w.Int(d.RailIndex);
            w.Double(d.RequesterSpeedKph);
            // Conditions are capped at 16 non-null entries and written inline. The reader rejects
            // counts above 16.
            var conditions = new List<RecoupleConditionData>();
            foreach (var c in d.Conditions ?? new List<RecoupleConditionData>())
            {
                if (c != null && conditions.Count < 16) conditions.Add(c);
            }
            w.Int(conditions.Count);
            foreach (var c in conditions)
            {
                w.Byte((byte)c.Kind);
                w.Byte((byte)c.State);
                w.String(c.Detail);
            }
            // A null Measurements is replaced by a fresh object, so this block is always present
            // on the wire.
            w.Bytes(RecoupleMeasurements(d.Measurements ?? new RecoupleMeasurementsData()));
            // History here is capped at 20, unlike the uncouple history's 16, and RecoupleRecord
            // checks the same 20.
            var history = new List<RecoupleStepData>();
            foreach (var s in d.History ?? new List<RecoupleStepData>())
            {
                if (s != null && history.Count < 20) history.Add(s);
            }
            w.Int(history.Count);
            foreach (var s in history)
            {
                w.Byte((byte)s.Status);
                w.Long(s.UnixMs);
                w.String(s.Detail);
            }
            w.Double(d.CouplingMph);
            w.Byte((byte)d.AdapterApproval);
            w.String(d.AdapterApprovedBy);
            w.Long(d.AdapterApprovedUnixMs);
            // The verdict and both end statuses are nested blocks. Any of them may be absent when
            // null.
            w.Bytes(CouplingVerdictRecord(d.Coupling));
            w.Bytes(CouplerEndStatusRecord(d.RequesterEndStatus));
            w.Bytes(CouplerEndStatusRecord(d.TargetEndStatus));
            // The post-cab fields come last and are read with HasMore guards or repairs.
            w.Byte((byte)d.PostCab);
            w.Int(d.PostCabTrainId);
            w.Int(d.PostCabCarKey);
            w.Int(d.PostCabFittedKey);
            w.String(d.PostCabWords);
            return w.ToArray();
        }

        /// <summary>
        /// Decodes a recouple instruction in writer order. It rejects the record when the serial
        /// stands alone, when a count is out of range, or when the status is undefined.
        /// </summary>
        private static RecoupleData RecoupleRecord(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            var d = new RecoupleData();
            d.Serial = r.Int();
            // Without more data after the serial, the block is not treated as an instruction.
            if (!r.HasMore) return null;
            d.RequesterId = r.Int();
            // TargetId defaults to -1 only when the payload has ended.
            d.TargetId = r.HasMore ? r.Int() : -1;
            d.TargetKind = (RecoupleTargetKind)r.Byte();
            d.By = r.String() ?? string.Empty;
            d.CreatedUnixMs = r.Long();
            // A missing approach speed defaults to 5.0. A missing CouplingMph further down
            // defaults to 3.0.
            d.ApproachMph = r.HasMore ? r.Double() : 5.0;
            d.SignalPermission = (RecoupleSignalPermission)r.Byte();
            d.PostControl = (RecouplePostControl)r.Byte();
            d.PostRoute = UncoupleRoute(r.Bytes());
            d.RequesterName = r.String() ?? string.Empty;
            d.TargetName = r.String() ?? string.Empty;
            d.Model = r.String() ?? string.Empty;
            d.RequestedUnixMs = r.Long();
            d.AuthorizedBy = r.String() ?? string.Empty;
            d.AuthorizedUnixMs = r.Long();
            d.BypassBy = r.String() ?? string.Empty;
            d.BypassUnixMs = r.Long();
            d.BypassNeeded = r.Bool();
            d.BypassSection = r.HasMore ? r.Int() : -1;
            d.BypassSignalPosition = r.HasMore ? r.Double() : double.NaN;
            d.BypassUsed = r.Bool();
            d.BypassRestoredUnixMs = r.Long();
            d.Status = (RecoupleStatus)r.Byte();
            d.StatusUnixMs = r.Long();
            d.Detail = r.String() ?? string.Empty;
            d.Reason = r.String() ?? string.Empty;
            d.HostId = r.HasMore ? r.Int() : -1;
            d.CouplingHostId = r.HasMore ? r.Int() : -1;
            d.Attempts = r.Int();
            d.DistanceMetres = r.HasMore ? r.Double() : double.NaN;
            d.RequesterEndPosition = r.HasMore ? r.Double() : double.NaN;
            d.TargetEndPosition = r.HasMore ? r.Double() : double.NaN;
            d.RailIndex = r.HasMore ? r.Int() : -1;
            d.RequesterSpeedKph = r.Double();
            // A condition count outside 0 to 16 rejects the whole instruction.
            int conditions = r.Int();
            if (conditions < 0 || conditions > 16) return null;
            // Condition kind and state are cast without an IsDefined check.
            for (int i = 0; i < conditions; i++) d.Conditions.Add(new RecoupleConditionData { Kind = (RecoupleConditionKind)r.Byte(), State = (RecoupleConditionState)r.Byte(), Detail = r.String() ?? string.Empty });
            // A missing measurements block becomes a fresh default object, matching the writer's
            // null substitution.
            d.Measurements = RecoupleMeasurements(r.Bytes()) ?? new RecoupleMeasurementsData();
            int count = r.Int();
            // A history count outside 0 to 20 rejects the whole instruction.
            if (count < 0 || count > 20) return null;
            for (int i = 0; i < count; i++) d.History.Add(new RecoupleStepData { Status = (RecoupleStatus)r.Byte(), UnixMs = r.Long(), Detail = r.String() ?? string.Empty });
            d.CouplingMph = r.HasMore ? r.Double() : 3.0;
            d.AdapterApproval = (RecoupleAdapterApproval)r.Byte();
            // An undefined approval falls back to None.
            if (!Enum.IsDefined(typeof(RecoupleAdapterApproval), d.AdapterApproval)) d.AdapterApproval = RecoupleAdapterApproval.None;
            d.AdapterApprovedBy = r.String() ?? string.Empty;
            d.AdapterApprovedUnixMs = r.Long();
            d.Coupling = CouplingVerdictRecord(r.Bytes());
            // An end status that fails its own checks decodes to null here without rejecting the
            // recouple.
            d.RequesterEndStatus = CouplerEndStatusRecord(r.Bytes());
            d.TargetEndStatus = CouplerEndStatusRecord(r.Bytes());
            d.PostCab = (RecouplePostCab)r.Byte();
            // An undefined post-cab mode falls back to Automatic.
            if (!Enum.IsDefined(typeof(RecouplePostCab), d.PostCab)) d.PostCab = RecouplePostCab.Automatic;
            d.PostCabTrainId = r.HasMore ? r.Int() : -1;
            d.PostCabCarKey = r.HasMore ? r.Int() : -1;
            d.PostCabFittedKey = r.HasMore ? r.Int() : -1;
            d.PostCabWords = r.String() ?? string.Empty;
            // As with uncouple, the status is validated only after every field has been consumed.
            if (!Enum.IsDefined(typeof(RecoupleStatus), d.Status)) return null;
            return d;
        }

        /// <summary>
        /// Dereferences m directly. RecoupleRecord substitutes a fresh object for a null
        /// Measurements before calling it.
        /// </summary>
        private static byte[] RecoupleMeasurements(RecoupleMeasurementsData m)
        {
            var w = new PayloadWriter();
            w.Double(m.SafetyStopSpeedKph);
            w.Double(m.SafetyStopGapMetres);
            w.Double(m.HandOffOffsetMetres);
            w.Double(m.ContactSpeedKph);
            w.Double(m.ContactGapMetres);
            // The two end bytes sit between the gap and pipe doubles. The reader must keep this
            // position.
            w.Byte((byte)m.RequesterEnd);
            w.Byte((byte)m.TargetEnd);
            w.Double(m.PipeRequesterBeforeKpa);
            w.Double(m.PipeTargetBeforeKpa);
            w.Double(m.PipeRequesterAfterKpa);
            w.Double(m.PipeTargetAfterKpa);
            w.Double(m.PipeSpreadKpa);
            w.Double(m.CylinderLowestRatio);
            w.Int(m.TugNotch);
            w.Double(m.TugSeconds);
            w.Double(m.TugMovementMetres);
            w.Double(m.TugGapBeforeMetres);
            w.Double(m.TugGapMaxMetres);
            w.Double(m.TugGapMinMetres);
            w.Double(m.TugGapAfterMetres);
            w.Double(m.CouplerMinMetres);
            w.Double(m.CouplerMaxMetres);
            w.Int(m.RequesterCars);
            w.Int(m.TargetCars);
            w.Int(m.CombinedCars);
            w.Double(m.ApproachSpeedKph);
            w.Double(m.CouplingMaxSpeedKph);
            return w.ToArray();
        }

        /// <summary>
        /// Decodes measurements in writer order. Null bytes give null, which RecoupleRecord
        /// replaces with a fresh object.
        /// </summary>
        private static RecoupleMeasurementsData RecoupleMeasurements(byte[] bytes)
        {
            if (bytes == null) return null;
            var r = new PayloadReader(bytes);
            return new RecoupleMeasurementsData
            {
                SafetyStopSpeedKph = r.HasMore ? r.Double() : double.NaN,
                SafetyStopGapMetres = r.HasMore ? r.Double() : double.NaN,
                HandOffOffsetMetres = r.HasMore ? r.Double() : double.NaN,
                ContactSpeedKph = r.HasMore ? r.Double() : double.NaN,
                ContactGapMetres = r.HasMore ? r.Double() : double.NaN,
                RequesterEnd = (ConsistEnd)r.Byte(),
                TargetEnd = (ConsistEnd)r.Byte(),
                PipeRequesterBeforeKpa = r.HasMore ? r.Double() : double.NaN,
                PipeTargetBeforeKpa = r.HasMore ? r.Double() : double.NaN,
                PipeRequesterAfterKpa = r.HasMore ? r.Double() : double.NaN,
                PipeTargetAfterKpa = r.HasMore ? r.Double() : double.NaN,
                PipeSpreadKpa = r.HasMore ? r.Double() : double.NaN,
                CylinderLowestRatio = r.HasMore ? r.Double() : double.NaN,
                TugNotch = r.Int(),
                TugSeconds = r.HasMore ? r.Double() : double.NaN,
                TugMovementMetres = r.HasMore ? r.Double() : double.NaN,
                TugGapBeforeMetres = r.HasMore ? r.Double() : double.NaN,
                TugGapMaxMetres = r.HasMore ? r.Double() : double.NaN,
                TugGapMinMetres = r.HasMore ? r.Double() : double.NaN,
                TugGapAfterMetres = r.HasMore ? r.Double() : double.NaN,
                CouplerMinMetres = r.HasMore ? r.Double() : double.NaN,
                CouplerMaxMetres = r.HasMore ? r.Double() : double.NaN,
                RequesterCars = r.Int(),
                TargetCars = r.Int(),
                CombinedCars = r.Int(),
                ApproachSpeedKph = r.HasMore ? r.Double() : double.NaN,
                CouplingMaxSpeedKph = r.HasMore ? r.Double() : double.NaN,
            };
        }
    }
}
