/*
 * Registers a binary codec for each PayloadId with PayloadRegistry: a writer lambda that emits a
 * payload's fields through w, and a reader lambda that pulls the same fields back from r, in the
 * same order, into a fresh data object. The byte stream has no field tags, so position alone ties
 * each value to its field. Trailing fields are often read only while r.HasMore reports bytes left;
 * when the stream has ended they fall back to a default such as -1, NaN, true or the type's
 * default. Many readers bound element counts and check enum values or key fields, and they return
 * null instead of a payload when a record fails. Variable-size sub-records such as car maps,
 * journeys, protection signals and coupler records go through shared helper methods or nested
 * PayloadWriter blobs, so each codec using them must keep calling those helpers at the same point
 * in the layout.
 */
using System;
using System.Collections.Generic;
using Multiplayer.Connection;

namespace Multiplayer.Data.Binary
{
	/// <summary>
	/// Registers the binary codec for every payload.
	///
	/// Field order is the wire contract. Never reorder or remove fields. Fields added
	/// later are appended at the end, and where the reader guards them with `HasMore`
	/// a packet from an older peer still decodes.
	/// </summary>
	internal static partial class PayloadSerializers
	{
		/// <summary>
		/// Every codec is registered in this one pass. Each Register call pairs a writer lambda (w,
		/// d) with a reader lambda r for one PayloadId. Within each pair the write order and the
		/// read order must match field for field, because a value's meaning comes only from where
		/// it sits in the stream.
		/// </summary>
		internal static void RegisterAll()
		{
			#region === Login and Lifecycle ===

			// Both directions delegate to the WriteClient and ReadClient helpers, so the client
			// record's layout is defined in one place rather than inline here.
			PayloadRegistry.Register(PayloadId.Client,
				(w, d) => WriteClient(w, d),
				r => ReadClient(r));

			// The five strings are read without a guard, so a sender must always supply them. Only
			// the two chat flags at the end are optional. When a packet stops after ClientVersion,
			// both flags keep their OperatorData defaults.
			PayloadRegistry.Register(PayloadId.Operator,
				(w, d) =>
				{
					w.String(d.TrainFolder);
					w.String(d.UserName);
					w.String(d.RouteName);
					w.String(d.RouteFile);
					w.String(d.ClientVersion);
					w.Bool(d.AllowChat);
					w.Bool(d.AllowPrivateMessages);
				},
				r =>
				{
					var o = new OperatorData
					{
						TrainFolder = r.String(),
						UserName = r.String(),
						RouteName = r.String(),
						RouteFile = r.String(),
						ClientVersion = r.String(),
					};
					if (r.HasMore) o.AllowChat = r.Bool();
					if (r.HasMore) o.AllowPrivateMessages = r.Bool();
					return o;
				});

			// This is the largest guarded chain in the file. The first twelve fields, Position
			// through RightDoorsOpen, are mandatory. Every field after them is read only while
			// r.HasMore holds, so a packet that ends at any field boundary after RightDoorsOpen
			// still decodes, with the remaining fields left at their TrainData defaults.
			PayloadRegistry.Register(PayloadId.Train,
				(w, d) =>
				{
					w.Double(d.Position);
					w.Double(d.TimeElapsed);
					w.Double(d.Speed);
					w.Bool(d.IsDerailed);
					w.BoolArray(d.DerailedCars);
					w.Int(d.NumberOfCars);
					w.Int(d.PowerNotch);
					w.Int(d.BrakeNotch);
					w.Bool(d.EmergencyBrake);
					// ReverserPosition goes out as a signed byte, so only values in -128..127
					// survive the trip. The reader stores the SByte straight back into
					// ReverserPosition.
					w.SByte((sbyte)d.ReverserPosition);
					w.Bool(d.LeftDoorsOpen);
					w.Bool(d.RightDoorsOpen);
					w.Bool(d.Immobilized);
					w.Bool(d.AiDriving);
					w.Bool(d.AiAvailable);
					w.Bool(d.AiDisabledByDispatcher);
					// Enum fields such as ControlMethod, the door phases, SignalViolationStage and
					// SeparationHold are narrowed to one byte each, so each of these enums' values
					// must fit in a byte. The reader casts each byte straight back to its enum
					// type.
					w.Byte((byte)d.ControlMethod);
					w.UInt(d.Colour);
					w.Bool(d.TimeFactorActive);
					w.Bool(d.TimeFactorAvailable);
					w.Bool(d.TimeFactorDisabledByDispatcher);
					w.UInt(d.FrameRate);
					w.Byte((byte)d.LeftDoorPhase);
					w.Byte((byte)d.RightDoorPhase);
					w.Byte(d.Horn);
					// The steel, in whole centimetres.
					w.UInt(RemoteTrainSpan.ToCentimetres(d.OccupiedSpan));
					w.UInt(RemoteTrainSpan.ToCentimetres(d.ConsistLength));
					w.UInt(RemoteTrainSpan.ToCentimetres(d.FrontOverhang));
					w.UInt(RemoteTrainSpan.ToCentimetres(d.CarLength));
					w.Byte((byte)d.SignalViolationStage);
					w.Bool(d.SignalAckUnmapped);
					// The track, carried by its index.
					w.Int(d.FrontRail);
					w.Int(d.RearRail);
					// Rail0Front and Rail0Rear are not sent as they are.
					// TrainRails.ToBackCentimetres encodes each one relative to d.Position, and
					// the last argument tells the front (false) from the rear (true). The reader
					// decodes both against t.Position, so Position must stay the first field in
					// the record.
					w.UInt(TrainRails.ToBackCentimetres(d.Position, d.Rail0Front, false));
					w.UInt(TrainRails.ToBackCentimetres(d.Position, d.Rail0Rear, true));
					w.Double(d.SampledUnixMs);
					// The car map is split across the record: the base map is written here, and
					// its scopes go out much later through ConsistCars.WriteScopes. A reader that
					// stops before the scopes therefore still finds the base map in place.
					ConsistCars.Write(w, d.CarMap);
					w.Int(d.ConsistSequence);
					w.BoolArray(d.NumberedCars);
					w.Byte((byte)d.SeparationHold);
					w.Bool(d.SeparationBrakeUnrestorable);
					w.Int(d.FolderCars);
					// PermanentLinks sits between FolderCars and the car-map scopes. The reader
					// takes the same order, calling ReadPermanentLinks before
					// ConsistCars.ReadScopes.
					WritePermanentLinks(w, d.PermanentLinks);
					ConsistCars.WriteScopes(w, d.CarMap);
					ConsistCars.WriteScopeFolders(w, d.ScopeFolders);
					PlayerLocations.Write(w, d.PlayerLocation);
				},
				r =>
				{
					// The object initializer holds only the mandatory fields. Every later field is
					// assigned in its own guarded statement, so decoding can stop cleanly at any
					// field boundary.
					var t = new TrainData
					{
						Position = r.Double(),
						TimeElapsed = r.Double(),
						Speed = r.Double(),
						IsDerailed = r.Bool(),
						DerailedCars = r.BoolArray(),
						NumberOfCars = r.Int(),
						PowerNotch = r.Int(),
						BrakeNotch = r.Int(),
						EmergencyBrake = r.Bool(),
						ReverserPosition = r.SByte(),
						LeftDoorsOpen = r.Bool(),
						RightDoorsOpen = r.Bool(),
					};
					if (r.HasMore) t.Immobilized = r.Bool();
					if (r.HasMore) t.AiDriving = r.Bool();
					if (r.HasMore) t.AiAvailable = r.Bool();
					if (r.HasMore) t.AiDisabledByDispatcher = r.Bool();
					if (r.HasMore) t.ControlMethod = (ControlInputMethod)r.Byte();
					if (r.HasMore) t.Colour = r.UInt();
					if (r.HasMore) t.TimeFactorActive = r.Bool();
					if (r.HasMore) t.TimeFactorAvailable = r.Bool();
					if (r.HasMore) t.TimeFactorDisabledByDispatcher = r.Bool();
					if (r.HasMore) t.FrameRate = r.UInt();
					if (r.HasMore) t.LeftDoorPhase = (DoorPhase)r.Byte();
					if (r.HasMore) t.RightDoorPhase = (DoorPhase)r.Byte();
					if (r.HasMore) t.Horn = r.Byte();
					if (r.HasMore) t.OccupiedSpan = RemoteTrainSpan.FromCentimetres(r.UInt());
					if (r.HasMore) t.ConsistLength = RemoteTrainSpan.FromCentimetres(r.UInt());
					if (r.HasMore) t.FrontOverhang = RemoteTrainSpan.FromCentimetres(r.UInt());
					if (r.HasMore) t.CarLength = RemoteTrainSpan.FromCentimetres(r.UInt());
					if (r.HasMore) t.SignalViolationStage = (SignalViolationStage)r.Byte();
					if (r.HasMore) t.SignalAckUnmapped = r.Bool();
					if (r.HasMore) t.FrontRail = r.Int();
					if (r.HasMore) t.RearRail = r.Int();
					// Decoded against t.Position, which was read at the top. A packet that ends
					// before these fields leaves Rail0Front and Rail0Rear at their defaults.
					if (r.HasMore) t.Rail0Front = TrainRails.FromBackCentimetres(t.Position, r.UInt());
					if (r.HasMore) t.Rail0Rear = TrainRails.FromBackCentimetres(t.Position, r.UInt());
					if (r.HasMore) t.SampledUnixMs = r.Double();
					if (r.HasMore) t.CarMap = ConsistCars.Read(r);
					if (r.HasMore) t.ConsistSequence = r.Int();
					if (r.HasMore) t.NumberedCars = r.BoolArray();
					if (r.HasMore) t.SeparationHold = (SeparationHoldState)r.Byte();
					if (r.HasMore) t.SeparationBrakeUnrestorable = r.Bool();
					if (r.HasMore) t.FolderCars = r.Int();
					// Appended last on purpose: a client without this build
					// stops at the record above, and `HasMore` is all it sees.
					if (r.HasMore) t.PermanentLinks = ReadPermanentLinks(r);
					// ReadScopes receives the CarMap already decoded by ConsistCars.Read, and its
					// result replaces t.CarMap. The scopes are layered onto the base map rather
					// than read as a map of their own.
					if (r.HasMore) t.CarMap = ConsistCars.ReadScopes(r, t.CarMap);
					if (r.HasMore) t.ScopeFolders = ConsistCars.ReadScopeFolders(r);
					if (r.HasMore) t.PlayerLocation = PlayerLocations.Read(r);
					return t;
				});

			// Progress is a single byte, so it can only carry values from 0 to 255. Colour is the
			// only optional field in this codec.
			PayloadRegistry.Register(PayloadId.OperatorLifecycle,
				(w, d) =>
				{
					w.Int(d.ClientId);
					w.Byte((byte)d.State);
					w.Byte(d.Progress);
					w.String(d.Detail);
					w.UInt(d.Colour);
				},
				r =>
				{
					var d = new OperatorLifecycleData
					{
						ClientId = r.Int(),
					};
					byte state = r.Byte();
					// A state byte above Failed is replaced by 0, so an out-of-range byte decodes
					// as the enum's zero value rather than as an undefined member. A byte at or
					// below Failed is kept as it is.
					d.State = (OperatorLifecycleState)(state <= (byte)OperatorLifecycleState.Failed ? state : 0);
					d.Progress = r.Byte();
					d.Detail = r.String();
					if (r.HasMore) d.Colour = r.UInt();
					return d;
				});

			// When the packet ends after ClientId, PingMs is set to -1. A decoded -1 therefore
			// means no ping was sent, which is distinct from a ping of zero milliseconds.
			PayloadRegistry.Register(PayloadId.Ping,
				(w, d) =>
				{
					w.Int(d.ClientId);
					w.Int(d.PingMs);
				},
				r => new PingData
				{
					ClientId = r.Int(),
					PingMs = r.HasMore ? r.Int() : -1,
				});

			// The writer always emits all eleven fields in this order. PlaceKind travels as one
			// byte and is cast back to SpawnLocationKind.
			PayloadRegistry.Register(PayloadId.LaunchCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					// CountdownSeconds is a byte on both ends, so a countdown can be at most 255
					// seconds.
					w.Byte(d.CountdownSeconds);
					w.Bool(d.AtPlace);
					w.Byte((byte)d.PlaceKind);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.Double(d.TrackPosition);
					w.Int(d.SignalSection);
					w.Double(d.Front);
					w.Int(d.RailIndex);
					w.Int(d.RequestId);
				},
				r =>
				{
					var d = new LaunchCommandData
					{
						TargetClientId = r.Int(),
						CountdownSeconds = r.Byte(),
						AtPlace = r.Bool(),
						PlaceKind = (SpawnLocationKind)r.Byte(),
					};
					if (r.HasMore) d.StationIndex = r.Int();
					d.StationName = r.String();
					if (r.HasMore) d.TrackPosition = r.Double();
					if (r.HasMore) d.SignalSection = r.Int();
					if (r.HasMore) d.Front = r.Double();
					d.RailIndex = r.Int();
					d.RequestId = r.Int();
					return d;
				});

			// A target id followed by one guarded value. Enabled keeps its default when the packet
			// ends after TargetClientId. The next four command codecs repeat this same two-field
			// shape.
			PayloadRegistry.Register(PayloadId.AiModeCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					w.Bool(d.Enabled);
				},
				r =>
				{
					var a = new AiModeCommandData
					{
						TargetClientId = r.Int(),
					};
					if (r.HasMore) a.Enabled = r.Bool();
					return a;
				});

			PayloadRegistry.Register(PayloadId.TimeFactorCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					w.Bool(d.Enabled);
				},
				r =>
				{
					var a = new TimeFactorCommandData
					{
						TargetClientId = r.Int(),
					};
					if (r.HasMore) a.Enabled = r.Bool();
					return a;
				});

			// Colour is a 32-bit unsigned value here, the same width used for Colour in the Train
			// and OperatorLifecycle codecs.
			PayloadRegistry.Register(PayloadId.PlayerColourCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					w.UInt(d.Colour);
				},
				r =>
				{
					var a = new PlayerColourCommandData
					{
						TargetClientId = r.Int(),
					};
					if (r.HasMore) a.Colour = r.UInt();
					return a;
				});

			PayloadRegistry.Register(PayloadId.MuteChatCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					w.Bool(d.Muted);
				},
				r =>
				{
					var c = new MuteChatCommandData
					{
						TargetClientId = r.Int(),
					};
					if (r.HasMore) c.Muted = r.Bool();
					return c;
				});

			PayloadRegistry.Register(PayloadId.ImmobilizeCommand,
				(w, d) =>
				{
					w.Int(d.TargetClientId);
					w.Bool(d.Immobilized);
				},
				r =>
				{
					var c = new ImmobilizeCommandData
					{
						TargetClientId = r.Int(),
					};
					if (r.HasMore) c.Immobilized = r.Bool();
					return c;
				});

			// The target client goes through the matched WriteClientOrNull and ReadClientOrNull
			// helpers, whose byte layout must stay in step. Reason follows without a guard. Kind,
			// ByDispatcher and ExpiresAtUnixMs are optional, in that order.
			PayloadRegistry.Register(PayloadId.Kick,
				(w, d) =>
				{
					WriteClientOrNull(w, d.TargetClient);
					w.String(d.Reason);
					w.Byte((byte)d.Kind);
					w.String(d.ByDispatcher);
					// ExpiresAtUnixMs is a 64-bit Unix-millisecond instant. When it is absent it
					// keeps the KickCommandData default.
					w.Long(d.ExpiresAtUnixMs);
				},
				r =>
				{
					var d = new KickCommandData
					{
						TargetClient = ReadClientOrNull(r),
						Reason = r.String(),
					};
					if (r.HasMore) d.Kind = (RemovalKind)r.Byte();
					if (r.HasMore) d.ByDispatcher = r.String();
					if (r.HasMore) d.ExpiresAtUnixMs = r.Long();
					return d;
				});

			// The three reset-flash values are one byte each. FalseAspectSeed, ResetStartedUnixMs
			// and ResetDurationMs form the guarded tail, each keeping its SignalFailureData
			// default when the stream has ended.
			PayloadRegistry.Register(PayloadId.SignalFailure,
				(w, d) =>
				{
					w.Int(d.SectionIndex);
					w.Byte((byte)d.Effect);
					w.Int(d.DelaySeconds);
					w.Byte(d.FlickerSeverity);
					w.Bool(d.BlankTrips);
					w.Byte(d.ResetFlashRed);
					w.Byte(d.ResetFlashYellow);
					w.Byte(d.ResetFlashGreen);
					w.UInt(d.FalseAspectSeed);
					w.Long(d.ResetStartedUnixMs);
					w.UInt(d.ResetDurationMs);
				},
				r =>
				{
					var d = new SignalFailureData
					{
						SectionIndex = r.Int(),
						Effect = (SignalFailureEffect)r.Byte(),
						DelaySeconds = r.Int(),
						FlickerSeverity = r.Byte(),
						BlankTrips = r.Bool(),
						ResetFlashRed = r.Byte(),
						ResetFlashYellow = r.Byte(),
						ResetFlashGreen = r.Byte(),
					};
					if (r.HasMore) d.FalseAspectSeed = r.UInt();
					if (r.HasMore) d.ResetStartedUnixMs = r.Long();
					if (r.HasMore) d.ResetDurationMs = r.UInt();
					return d;
				});

			// None of the four fields is optional; the reader takes SectionIndex, DispatcherName,
			// Colour and Reason in sequence.
			PayloadRegistry.Register(PayloadId.SignalCommandRefused,
				(w, d) =>
				{
					w.Int(d.SectionIndex);
					w.String(d.DispatcherName);
					w.Byte((byte)d.Colour);
					w.String(d.Reason);
				},
				r => new SignalCommandRefusedData
				{
					SectionIndex = r.Int(),
					DispatcherName = r.String(),
					Colour = (SignalColour)r.Byte(),
					Reason = r.String(),
				});

			// Mode and Colour go out as single bytes, so both enums' values must fit in a byte.
			// DispatcherName sits between the mandatory flags and the two optional ones.
			PayloadRegistry.Register(PayloadId.SignalCommand,
				(w, d) =>
				{
					w.Int(d.SectionIndex);
					w.Byte((byte)d.Mode);
					w.Byte((byte)d.Colour);
					w.Bool(d.Locked);
					w.Bool(d.BlockProtection);
					w.String(d.DispatcherName);
					w.Bool(d.Standing);
					w.Bool(d.ExtendedRed);
				},
				// The two trailing fields are guarded so an older peer's packets
				// still decode.
				r =>
				{
					var s = new SignalCommandData
					{
						SectionIndex = r.Int(),
						Mode = (SignalControlMode)r.Byte(),
						Colour = (SignalColour)r.Byte(),
						Locked = r.Bool(),
						BlockProtection = r.Bool(),
						DispatcherName = r.String(),
					};
					if (r.HasMore) s.Standing = r.Bool();
					if (r.HasMore) s.ExtendedRed = r.Bool();
					return s;
				});

			// A null Entries array is sent as zero entries. Each entry is a fixed run of eight
			// fields. The protection flags then follow as a separate counted block: a single zero
			// count when no entry has flags, otherwise one byte for every entry. For example,
			// three entries with no protection send count 0 and nothing more, while three entries
			// with one flagged entry send count 3 and three bytes, zeros included.
			PayloadRegistry.Register(PayloadId.SignalAspects,
				(w, d) =>
				{
					w.Bool(d.IsFullState);
					SignalAspectEntry[] entries = d.Entries ?? new SignalAspectEntry[0];
					w.Int(entries.Length);
					for (int i = 0; i < entries.Length; i++)
					{
						w.Int(entries[i].SectionIndex);
						w.Double(entries[i].TrackPosition);
						w.Int(entries[i].Aspect);
						w.Double(entries[i].SpeedLimit);
						w.Int(entries[i].AspectCount);
						w.Byte((byte)entries[i].Mode);
						w.Bool(entries[i].Locked);
						w.Bool(entries[i].BlockProtection);
					}

					// The protection flags follow the entries: one byte per entry,
					// or a count of zero when no entry has any.
					bool any = false;
					// any turns true as soon as one entry's Protection differs from None. A single
					// flagged entry is enough to switch the block to one byte per entry.
					for (int i = 0; i < entries.Length; i++) any |= entries[i].Protection != SignalProtectionFlags.None;
					w.Int(any ? entries.Length : 0);
					if (any)
					{
						for (int i = 0; i < entries.Length; i++) w.Byte((byte)entries[i].Protection);
					}
				},
				r =>
				{
					bool isFullState = r.Bool();
					int n = r.Int();
					// The entry count is clamped into 0..100000 before the array is allocated, so
					// a negative or huge count never sizes the array beyond that range.
					if (n < 0) n = 0;
					if (n > 100000) n = 100000;
					var entries = new SignalAspectEntry[n];
					for (int i = 0; i < n; i++)
					{
						entries[i].SectionIndex = r.Int();
						entries[i].TrackPosition = r.Double();
						entries[i].Aspect = r.Int();
						entries[i].SpeedLimit = r.Double();
						entries[i].AspectCount = r.Int();
						entries[i].Mode = (SignalControlMode)r.Byte();
						entries[i].Locked = r.Bool();
						entries[i].BlockProtection = r.Bool();
					}

					int protectionCount = r.Int();
					// protectionCount must be 0 or exactly n; any other value means the block does
					// not line up with the entries, and the reader returns null instead of a
					// payload. With n = 4, a count of 4 reads four flag bytes, 0 leaves every
					// Protection at its default, and 2 rejects the message.
					if (protectionCount != 0 && protectionCount != n) return null;
					for (int i = 0; i < protectionCount; i++)
					{
						entries[i].Protection = (SignalProtectionFlags)r.Byte();
					}

					return new SignalAspectsData
					{
						IsFullState = isFullState,
						Entries = entries,
					};
				});

			// Every field is mandatory. ReverserPosition uses the same signed-byte form as in the
			// Train codec, and HandleSummary comes last as free text.
			PayloadRegistry.Register(PayloadId.SignalViolation,
				(w, d) =>
				{
					w.Double(d.SignalPosition);
					w.Int(d.SectionIndex);
					w.Double(d.SpeedBefore);
					w.Int(d.PowerNotch);
					w.Int(d.BrakeNotch);
					w.SByte((sbyte)d.ReverserPosition);
					w.Bool(d.EmergencyBrakeApplied);
					w.String(d.HandleSummary);
				},
				r => new SignalViolationData
				{
					SignalPosition = r.Double(),
					SectionIndex = r.Int(),
					SpeedBefore = r.Double(),
					PowerNotch = r.Int(),
					BrakeNotch = r.Int(),
					ReverserPosition = r.SByte(),
					EmergencyBrakeApplied = r.Bool(),
					HandleSummary = r.String(),
				});

			PayloadRegistry.Register(PayloadId.AcknowledgeViolation,
				(w, d) =>
				{
					WriteClientOrNull(w, d.TargetClient);
					w.String(d.DispatcherName);
					// Both trailing fields are read guarded, so old and new
					// writers interoperate on one endpoint.
					w.Byte((byte)d.Step);
					// A null Refusal is sent as the empty string, and the reader also turns a null
					// string into empty. So whenever the field is present on the wire, the decoded
					// Refusal is never null.
					w.String(d.Refusal ?? string.Empty);
				},
				r =>
				{
					var a = new AcknowledgeViolationData
					{
						TargetClient = ReadClientOrNull(r),
						DispatcherName = r.String(),
					};
					if (r.HasMore) a.Step = (ViolationAcknowledgmentStep)r.Byte();
					if (r.HasMore) a.Refusal = r.String() ?? string.Empty;
					return a;
				});

			// All three fields are mandatory. StationIndex and StationName always travel together
			// after the target client record.
			PayloadRegistry.Register(PayloadId.JumpStation,
				(w, d) =>
				{
					WriteClientOrNull(w, d.TargetClient);
					w.Int(d.StationIndex);
					w.String(d.StationName);
				},
				r => new JumpStationData
				{
					TargetClient = ReadClientOrNull(r),
					StationIndex = r.Int(),
					StationName = r.String(),
				});

			// A player's own request to be moved is a different, leaner message from the
			// dispatcher's command above: the transport already knows whose it is, so there
			// is no target to name.
			PayloadRegistry.Register(PayloadId.RequestJump,
				(w, d) =>
				{
					w.Int(d.StationIndex);
					w.String(d.StationName);
				},
				r => new RequestJumpData
				{
					StationIndex = r.Int(),
					StationName = r.String(),
				});

			// The outcome of a requested move.
			PayloadRegistry.Register(PayloadId.RequestJumpResult,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.Bool(d.Jumped);
					w.String(d.Reason);
					w.Bool(d.OwnRequest);
				},
				// Guarded so an older server's result, which predates this flag, still decodes.
				r =>
				{
					var d = new StationJumpResultData
					{
						TrainId = r.Int(),
						StationIndex = r.Int(),
						StationName = r.String(),
						Jumped = r.Bool(),
						Reason = r.String(),
					};
					if (r.HasMore) d.OwnRequest = r.Bool();
					return d;
				});

			// Rear and Front are plain doubles, without the centimetre conversion the Train codec
			// applies to its lengths. All six fields are mandatory.
			PayloadRegistry.Register(PayloadId.RequestJumpClaim,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Int(d.StationIndex);
					w.Double(d.Rear);
					w.Double(d.Front);
					w.Bool(d.Granted);
					w.String(d.Reason);
				},
				r => new StationJumpClaimData
				{
					TrainId = r.Int(),
					StationIndex = r.Int(),
					Rear = r.Double(),
					Front = r.Double(),
					Granted = r.Bool(),
					Reason = r.String(),
				});

			// OrderType travels as free text after the client record rather than as an enum byte.
			// Neither field is optional.
			PayloadRegistry.Register(PayloadId.DispatcherOrder,
				(w, d) =>
				{
					WriteClientOrNull(w, d.TargetClient);
					w.String(d.OrderType);
				},
				r => new DispatcherOrderData
				{
					TargetClient = ReadClientOrNull(r),
					OrderType = r.String(),
				});

			// Both target ids are guarded, so a message carrying only text leaves them at the
			// OperatorChatMessageData defaults. The decoder itself does not interpret those
			// defaults.
			PayloadRegistry.Register(PayloadId.OperatorChat,
				(w, d) =>
				{
					w.String(d.MessageText);
					w.Int(d.TargetDispatcherVirtualId);
					w.Int(d.TargetOperatorClientId);
				},
				r =>
				{
					var d = new OperatorChatMessageData { MessageText = r.String() };
					if (r.HasMore) d.TargetDispatcherVirtualId = r.Int();
					if (r.HasMore) d.TargetOperatorClientId = r.Int();
					return d;
				});

			// All eight fields are mandatory and none has a fallback. Kind leads as one byte and
			// is cast back to TrainViolationKind.
			PayloadRegistry.Register(PayloadId.TrainViolation,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.Double(d.Distance);
					w.Double(d.Tolerance);
					w.Double(d.TrackPosition);
					w.Double(d.Speed);
					w.Double(d.PassSpeed);
				},
				r => new TrainViolationData
				{
					Kind = (TrainViolationKind)r.Byte(),
					StationIndex = r.Int(),
					StationName = r.String(),
					Distance = r.Double(),
					Tolerance = r.Double(),
					TrackPosition = r.Double(),
					Speed = r.Double(),
					PassSpeed = r.Double(),
				});

			// Apart from ParentId, which falls back to -1, and the final two scope blocks, every
			// field is read in sequence. A sender must therefore emit the full record up to
			// TakeoverSerial.
			PayloadRegistry.Register(PayloadId.HeldTrain,
				(w, d) =>
				{
					w.Int(d.ClientId);
					w.Byte((byte)d.State);
					w.Int(d.HostId);
					w.Long(d.DeadlineUnixMs);
					w.String(d.UserName);
					w.String(d.DecidedBy);
					w.Bool(d.Securing);
					w.Int(d.Revision);
					w.String(d.DisplayName);
					w.String(d.RunId);
					w.String(d.CallSign);
					w.Bool(d.Detached);
					w.Int(d.ParentId);
					// The car map sits between ParentId and Reversed, and its scopes are written
					// separately after TakeoverSerial, the same split the Train codec uses.
					ConsistCars.Write(w, d.CarMap);
					w.Bool(d.Reversed);
					w.Byte((byte)d.DetachedStatus);
					w.String(d.ParentName);
					w.Int(d.ConsistSequence);
					w.Byte((byte)d.TakeoverMode);
					w.String(d.TakeoverBy);
					w.Long(d.TakeoverUnixMs);
					w.String(d.TakeoverReason);
					w.Int(d.TakeoverSerial);
					ConsistCars.WriteScopes(w, d.CarMap);
					ConsistCars.WriteScopeFolders(w, d.ScopeFolders);
				},
				r =>
				{
					var d = new HeldTrainData
					{
						ClientId = r.Int(),
						State = (HeldTrainState)r.Byte(),
						HostId = r.Int(),
						DeadlineUnixMs = r.Long(),
						UserName = r.String(),
						DecidedBy = r.String(),
						Securing = r.Bool(),
						Revision = r.Int(),
						DisplayName = r.String(),
						RunId = r.String(),
						CallSign = r.String(),
						Detached = r.Bool(),
						ParentId = r.HasMore ? r.Int() : -1,
						CarMap = ConsistCars.Read(r),
						Reversed = r.Bool(),
						DetachedStatus = (DetachedConsistStatus)r.Byte(),
						ParentName = r.String(),
						ConsistSequence = r.Int(),
						TakeoverMode = (TakeoverMode)r.Byte(),
						TakeoverBy = r.String() ?? string.Empty,
						TakeoverUnixMs = r.Long(),
						TakeoverReason = r.String() ?? string.Empty,
						TakeoverSerial = r.Int(),
					};
					// A sender that predates scopes stops here.
					if (r.HasMore) d.CarMap = ConsistCars.ReadScopes(r, d.CarMap);
					if (r.HasMore) d.ScopeFolders = ConsistCars.ReadScopeFolders(r);
					return d;
				});

			// Keep travels as one Bool beside ClientId and DispatcherName. All three fields are
			// mandatory.
			PayloadRegistry.Register(PayloadId.HeldTrainDecision,
				(w, d) =>
				{
					w.Int(d.ClientId);
					w.Bool(d.Keep);
					w.String(d.DispatcherName);
				},
				r => new TrainDecisionData
				{
					ClientId = r.Int(),
					Keep = r.Bool(),
					DispatcherName = r.String(),
				});

			#endregion

			#region === AI Commands and Status ===

			// One fixed layout carries every AiCommandKind. Every field is written whatever the
			// Kind is, so a command of one kind still carries whatever values d holds for every
			// other kind's fields. Only StationIndex, TrackPosition and SignalSection are read
			// behind HasMore; everything else is positional.
			PayloadRegistry.Register(PayloadId.AiCommand,
				(w, d) =>
				{
					w.Int(d.CommandId);
					w.Int(d.TrainId);
					w.Byte((byte)d.Kind);
					w.Bool(d.Flag);
					w.Double(d.SpeedKph);
					w.Double(d.FromPosition);
					w.Double(d.ToPosition);
					w.Double(d.Position);
					w.Byte((byte)d.Authority);
					w.String(d.Label);
					w.String(d.DispatcherName);
					w.Int(d.PlayerId);
					w.Int(d.ControlId);
					w.Int(d.HornEventId);
					w.Byte((byte)d.HornType);
					w.Double(d.DurationSeconds);
					w.String(d.HornPattern);
					w.Byte((byte)d.HornDirection);
					w.Int(d.WorkZoneId);
					w.Byte((byte)d.WorkZoneInstruction);
					w.Bool(d.WorkZoneBrakeEarly);
					w.Bool(d.WorkZoneSoundHorn);
					w.Bool(d.WorkZoneResumeAfter);
					w.Double(d.WorkZoneHornMetres);
					w.Int(d.SpawnRequestId);
					w.String(d.TrainFolder);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.String(d.RunId);
					w.String(d.CallSign);
					w.String(d.Timetable);
					w.Int(d.RequestSerial);
					w.Byte((byte)d.Instruction);
					w.Double(d.ApproachSpeedKph);
					w.Double(d.StopSeconds);
					w.Double(d.MaxHoldSeconds);
					w.Bool(d.Confirmed);
					w.Byte((byte)d.RecoveryMode);
					w.Byte((byte)d.LocationKind);
					w.Double(d.TrackPosition);
					w.Int(d.SignalSection);
					w.Int(d.RailIndex);
					// The journey goes out in five pieces that must stay in this order:
					// WriteJourney, JourneyStep, WriteConnectionIds, WriteProtections and
					// WriteJourneyActions. The reader rebuilds the journey with ReadJourney first
					// and then passes that object to the later readers, so the path must come
					// before its connection ids, protections and actions.
					WriteJourney(w, d.Journey);
					w.Int(d.JourneyStep);
					WriteConnectionIds(w, d.Journey);
					WriteProtections(w, d.Journey);
					WriteJourneyActions(w, d.Journey);
					WriteSpecialInstructions(w, d.SpecialInstructions);
					WriteSpecialJourneys(w, d.SpecialJourneys);
					w.Byte((byte)d.TakeoverMode);
					w.Bool(d.AutoReclaimTransfer);
					w.Bool(d.AutoReclaimNotify);
					w.Bool(d.AutoReclaimCancelOnDisconnect);
					// Uncouple, Recouple and ConsistOperation each travel as a nested byte blob
					// built by UncoupleRecord, RecoupleRecord and ConsistOperationRecord. The
					// reader passes r.Bytes() back to the same-named overload to rebuild each
					// record.
					w.Bytes(UncoupleRecord(d.Uncouple));
					w.Byte((byte)d.RecoupleAction);
					w.Bytes(RecoupleRecord(d.Recouple));
					w.Byte((byte)d.ConsistOperationAction);
					w.Bytes(ConsistOperationRecord(d.ConsistOperation));
					w.Bool(d.HornOneShot);
					w.Byte((byte)d.SpeedUnit);
					w.String(d.CrossoverConnectionId);
					w.Bool(d.CrossoverExtendedRed);
					w.String(d.CrossoverNote);
					w.Byte((byte)d.CrossoverAfterCleared);
					w.Bool(d.CrossoverNotify);
				},
				r =>
				{
					var c = new AiCommandData
					{
						CommandId = r.Int(),
						TrainId = r.Int(),
						Kind = (AiCommandKind)r.Byte(),
						Flag = r.Bool(),
						SpeedKph = r.Double(),
						FromPosition = r.Double(),
						ToPosition = r.Double(),
						Position = r.Double(),
						Authority = (AiAuthority)r.Byte(),
						Label = r.String(),
						DispatcherName = r.String(),
						PlayerId = r.Int(),
						ControlId = r.Int(),
						HornEventId = r.Int(),
						HornType = (AiHornType)r.Byte(),
						DurationSeconds = r.Double(),
						HornPattern = r.String(),
						HornDirection = (AiHornDirection)r.Byte(),
						WorkZoneId = r.Int(),
						WorkZoneInstruction = (AiWorkZoneInstruction)r.Byte(),
						WorkZoneBrakeEarly = r.Bool(),
						WorkZoneSoundHorn = r.Bool(),
						WorkZoneResumeAfter = r.Bool(),
						WorkZoneHornMetres = r.Double(),
						SpawnRequestId = r.Int(),
						TrainFolder = r.String(),
					};
					if (r.HasMore) c.StationIndex = r.Int();
					c.StationName = r.String();
					c.RunId = r.String();
					c.CallSign = r.String();
					c.Timetable = r.String();
					c.RequestSerial = r.Int();
					c.Instruction = (AiRequestInstruction)r.Byte();
					c.ApproachSpeedKph = r.Double();
					c.StopSeconds = r.Double();
					c.MaxHoldSeconds = r.Double();
					c.Confirmed = r.Bool();
					c.RecoveryMode = (AiRecoveryMode)r.Byte();
					c.LocationKind = (SpawnLocationKind)r.Byte();
					if (r.HasMore) c.TrackPosition = r.Double();
					if (r.HasMore) c.SignalSection = r.Int();
					c.RailIndex = r.Int();
					// Each journey helper returns false when it cannot decode its section, and the
					// whole command then decodes to null. Nothing after a failed helper is read.
					if (!ReadJourney(r, out c.Journey)) return null;
					c.JourneyStep = r.Int();
					if (!ReadConnectionIds(r, c.Journey)) return null;
					if (!ReadProtections(r, c.Journey)) return null;
					if (!ReadJourneyActions(r, c.Journey)) return null;
					if (!ReadSpecialInstructions(r, out c.SpecialInstructions)) return null;
					if (!ReadSpecialJourneys(r, out c.SpecialJourneys)) return null;
					c.TakeoverMode = (TakeoverMode)r.Byte();
					c.AutoReclaimTransfer = r.Bool();
					c.AutoReclaimNotify = r.Bool();
					c.AutoReclaimCancelOnDisconnect = r.Bool();
					c.Uncouple = UncoupleRecord(r.Bytes());
					c.RecoupleAction = (RecoupleAction)r.Byte();
					c.Recouple = RecoupleRecord(r.Bytes());
					c.ConsistOperationAction = (ConsistOperationAction)r.Byte();
					c.ConsistOperation = ConsistOperationRecord(r.Bytes());
					c.HornOneShot = r.Bool();
					// The unit byte passes through AiSpeedUnits.Known before it is stored. The
					// same call is applied to each speed setting's Unit in the AiOrders reader.
					c.SpeedUnit = AiSpeedUnits.Known((AiSpeedUnit)r.Byte());
					c.CrossoverConnectionId = r.String() ?? string.Empty;
					c.CrossoverExtendedRed = r.Bool();
					c.CrossoverNote = r.String() ?? string.Empty;
					c.CrossoverAfterCleared = (CrossoverOverrideAfter)r.Byte();
					c.CrossoverNotify = r.Bool();
					return c;
				});

			// Every id slot, namely ControlId, HornEventId, WorkZoneId and SpawnRequestId, is sent
			// in every result whichever Kind it answers. All ten fields are mandatory.
			PayloadRegistry.Register(PayloadId.AiCommandResult,
				(w, d) =>
				{
					w.Int(d.CommandId);
					w.Int(d.TrainId);
					w.Byte((byte)d.Kind);
					w.Bool(d.Accepted);
					w.String(d.Reason);
					w.String(d.DispatcherName);
					w.Int(d.ControlId);
					w.Int(d.HornEventId);
					w.Int(d.WorkZoneId);
					w.Int(d.SpawnRequestId);
				},
				r => new AiCommandResultData
				{
					CommandId = r.Int(),
					TrainId = r.Int(),
					Kind = (AiCommandKind)r.Byte(),
					Accepted = r.Bool(),
					Reason = r.String(),
					DispatcherName = r.String(),
					ControlId = r.Int(),
					HornEventId = r.Int(),
					WorkZoneId = r.Int(),
					SpawnRequestId = r.Int(),
				});

			// A full record of one train's AI orders, written as one long flat run with counted
			// lists and journey sections inside it. Two lists, SpeedControls and HornEvents, are
			// sent twice: in full near the top, and again at the very end with per-item switches.
			// The second pass must cover the same items in the same order.
			PayloadRegistry.Register(PayloadId.AiOrders,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Bool(d.Enabled);
					w.Byte((byte)d.Authority);
					w.Double(d.SpeedLimitKph);
					w.Double(d.SpeedFromPosition);
					w.Double(d.SpeedToPosition);
					w.Bool(d.SpeedIsRestricted);
					w.Byte((byte)d.Hold);
					w.Double(d.HoldPosition);
					w.String(d.HoldLabel);
					w.Int(d.SkipSerial);
					w.Int(d.SkipConsumedSerial);
					w.Int(d.DepartureSerial);
					w.Int(d.DepartureConsumedSerial);
					w.Bool(d.ReturnToPlayer);
					w.Int(d.ReturningPlayerId);
					w.String(d.ReturningPlayerName);
					w.Bool(d.CompleteRun);
					w.String(d.CompleteRunBy);
					w.String(d.LastCommandBy);
					w.Long(d.UpdatedUnixMs);
					w.Int(d.Revision);
					w.Bool(d.Immobilized);
					w.Int(d.JumpSerial);
					w.Int(d.JumpConsumedSerial);
					w.Int(d.JumpStationIndex);
					w.Int(d.AlertSerial);
					w.Int(d.AlertAcknowledgedSerial);
					w.String(d.AlertReason);
					w.Long(d.AlertRaisedUnixMs);
					w.String(d.AlertAcknowledgedBy);
					w.String(d.TakeOverApprovedBy);
					// The ordered setting list: its count travels first.
					var settings = d.SpeedControls ?? new List<AiSpeedControlData>();
					w.Int(settings.Count);
					foreach (var setting in settings)
					{
						w.Int(setting.Id);
						w.Double(setting.SpeedKph);
						w.Double(setting.FromPosition);
						w.Double(setting.ToPosition);
						w.String(setting.SetBy);
						w.Long(setting.SetUnixMs);
					}
					w.Int(d.NextSpeedControlId);
					w.Byte((byte)d.IdleLevel);
					w.Long(d.IdleSinceUnixMs);
					w.Int(d.IdleSerial);
					// A null HornEvents list goes out as count 0, like the speed settings above.
					// The loop variable is named setting, but here it iterates horn events.
					var hornEvents = d.HornEvents ?? new List<AiHornEventData>();
					w.Int(hornEvents.Count);
					foreach (var setting in hornEvents)
					{
						w.Int(setting.Id);
						w.Double(setting.Position);
						w.Byte((byte)setting.Horn);
						w.Double(setting.DurationSeconds);
						w.String(setting.Pattern);
						w.Byte((byte)setting.Direction);
						w.Bool(setting.Enabled);
						w.Bool(setting.Fired);
						w.Long(setting.FiredUnixMs);
						w.String(setting.SetBy);
						w.Long(setting.SetUnixMs);
						w.Long(setting.LastSoundedUnixMs);
					}
					w.Int(d.NextHornEventId);
					w.Bool(d.HoldDoorsOpen);
					w.Double(d.DoorReopenSeconds);
					w.String(d.DoorSettingsBy);
					w.Int(d.CloseDoorsSerial);
					w.Int(d.CloseDoorsConsumedSerial);
					w.Bool(d.DoorReopenSpent);
					w.Long(d.DoorReopenedUnixMs);
					w.Int(d.DoorReopenStationIndex);
					w.Int(d.WorkZoneId);
					w.Byte((byte)d.WorkZoneInstruction);
					w.Double(d.WorkZoneSpeedKph);
					w.Bool(d.WorkZoneBrakeEarly);
					w.Bool(d.WorkZoneSoundHorn);
					w.Double(d.WorkZoneHornMetres);
					w.Bool(d.WorkZoneResumeAfter);
					w.Int(d.WorkZoneAskSerial);
					w.Int(d.WorkZoneReleaseSerial);
					w.Int(d.WorkZoneReleaseConsumedSerial);
					w.Int(d.WorkZoneBypassSerial);
					w.Int(d.WorkZoneBypassConsumedSerial);
					w.String(d.WorkZoneInstructionBy);
					w.Long(d.WorkZoneInstructionUnixMs);
					w.Long(d.HandBackDeadlineUnixMs);
					w.Int(d.HandBackStationIndex);
					w.Long(d.HandBackLapsedUnixMs);
					w.Bool(d.ForceControl);
					w.String(d.ForceControlBy);
					w.Long(d.ForceControlUnixMs);
					w.Double(d.HandBackPosition);
					// The signal request belongs to the authoritative order, so it travels on
					// every order refresh.
					w.Int(d.RequestSerial);
					w.Byte((byte)d.RequestKind);
					w.Byte((byte)d.RequestState);
					w.Long(d.RequestRaisedUnixMs);
					w.String(d.RequestReason);
					w.Long(d.RequestHoldUntilUnixMs);
					w.Long(d.RequestSinceUnixMs);
					w.Int(d.RequestStationIndex);
					w.Double(d.RequestStopPosition);
					w.Double(d.RequestOvershootMetres);
					w.Int(d.RequestCarsAtPlatform);
					w.Int(d.RequestSection);
					w.Byte((byte)d.RequestCondition);
					w.Byte((byte)d.RequestIndication);
					w.Byte((byte)d.RequestFailureEffect);
					w.Bool(d.RequestSectionDeviceActive);
					w.Double(d.RequestSignalPosition);
					w.Double(d.RequestDistance);
					w.Int(d.RequestLastSignalSection);
					w.Byte((byte)d.RequestLastSignalIndication);
					w.Int(d.RequestNextSignalSection);
					w.Byte((byte)d.RequestNextSignalIndication);
					w.Byte((byte)d.RequestEnd);
					w.Int(d.AnswerSerial);
					w.Int(d.AnswerRequestSerial);
					w.Byte((byte)d.AnswerInstruction);
					w.Double(d.AnswerSpeedKph);
					w.Double(d.AnswerApproachSpeedKph);
					w.Double(d.AnswerStopSeconds);
					w.Double(d.AnswerMaxHoldSeconds);
					w.String(d.AnswerBy);
					w.Long(d.AnswerUnixMs);
					w.Int(d.AnswerConsumedSerial);
					w.Int(d.RestrictionDoneSerial);
					w.Byte((byte)d.SafetyStopPhase);
					w.Long(d.SafetyStopPhaseSinceUnixMs);
					w.Int(d.PassSection);
					w.Double(d.PassLimitKph);
					w.Int(d.PassSerial);
					w.String(d.PassBy);
					w.Long(d.PassUnixMs);
					w.Int(d.PassedSerial);
					w.Int(d.PassedSection);
					w.Long(d.PassedUnixMs);
					w.Bool(d.FollowUpArmed);
					w.Int(d.RecoverySerial);
					w.Int(d.RecoveryConsumedSerial);
					w.Byte((byte)d.RecoveryMode);
					w.String(d.RecoveryBy);
					w.Long(d.RecoveryUnixMs);
					w.Int(d.RecoveryCount);
					w.Byte((byte)d.RecoveryOutcome);
					w.Byte((byte)d.RecoveryBlock);
					w.String(d.RecoveryDetail);
					w.Double(d.DwellSeconds);
					w.String(d.DwellSetBy);
					w.Long(d.ReturningPlayerJoinedUnixMs);
					w.Byte((byte)d.ClaimBasis);
					w.String(d.ClaimConfirmedBy);
					w.Int(d.ClaimCandidateId);
					w.String(d.ClaimCandidateName);
					w.Long(d.ClaimCandidateJoinedUnixMs);
					w.Byte((byte)d.ClaimCandidateBasis);
					// The path travels on this state, not only on a command.
					WriteJourney(w, d.Journey);
					w.Int(d.JourneyStepsDone);
					w.Byte((byte)d.JourneyPhase);
					w.Long(d.JourneyArrivedUnixMs);
					WriteConnectionIds(w, d.Journey);
					// The crossover asked for.
					w.String(d.RequestCrossoverId);
					w.Int(d.RequestCrossoverRail);
					w.Double(d.RequestCrossoverPosition);
					w.Byte((byte)d.RequestCrossoverCause);
					w.String(d.RequestCrossoverDetail);
					// The journey's own per-station protections, and each station's
					// confirmation.
					WriteProtections(w, d.Journey);
					WriteJourneyActions(w, d.Journey);
					WriteSpecialInstructions(w, d.SpecialInstructions);
					WriteSpecialProgress(w, d.SpecialInstructionProgress);
					w.String(d.SpecialInstructionsBy);
					w.Long(d.SpecialInstructionsUnixMs);
					w.String(d.SpecialInstructionsProfile);
					// The alternative path the train is allowed to return to on its own.
					WriteJourney(w, d.AiPath);
					WriteConnectionIds(w, d.AiPath);
					WriteProtections(w, d.AiPath);
					WriteJourneyActions(w, d.AiPath);
					w.String(d.AiPathBy);
					// The chosen spot for automatic reclaim, and why it was refused.
					w.Double(d.ReclaimPosition);
					w.String(d.ReclaimDenied);
					w.Long(d.ReclaimDeniedUnixMs);
					// Whether the player may take the train the moment it
					// reaches that spot without being asked.
					w.Byte((byte)d.AutoReclaim);
					w.Byte((byte)d.AutoReclaimLocation);
					w.Int(d.AutoReclaimStationIndex);
					w.Int(d.AutoReclaimSignalSection);
					w.Double(d.AutoReclaimPosition);
					w.String(d.AutoReclaimLabel);
					w.Bool(d.AutoReclaimTransfer);
					w.Bool(d.AutoReclaimNotify);
					w.Bool(d.AutoReclaimCancelOnDisconnect);
					w.String(d.AutoReclaimBy);
					w.Long(d.AutoReclaimUnixMs);
					w.Byte((byte)d.AutoReclaimMet);
					w.String(d.AutoReclaimDetail);
					w.Long(d.AutoReclaimSinceUnixMs);
					// The build-out delay, absolute on the host clock. Zero is no delay.
					w.Long(d.StartHoldUntilUnixMs);
					// The per-setting switches, each list preceded by its count.
					w.Int(settings.Count);
					// This second pass reuses the same settings local as the first, so its count
					// and order match the records sent earlier. The reader relies on that match
					// when it indexes SpeedControls[i].
					foreach (var setting in settings)
					{
						w.Bool(setting.Enabled);
						w.Byte((byte)setting.Unit);
					}

					// OneShot is the only per-event switch. A null HornEvents list has already
					// been replaced by an empty one, so it yields count 0 here too.
					w.Int(hornEvents.Count);
					foreach (var setting in hornEvents)
					{
						w.Bool(setting.OneShot);
					}
				},
				r =>
				{
					// Every read follows the writer's order exactly. Most fields are positional;
					// only a scattered set of indexes and positions fall back to -1 or NaN when
					// r.HasMore is false.
					var snapshot = new AiOrdersData
					{
						TrainId = r.Int(),
						Enabled = r.Bool(),
						Authority = (AiAuthority)r.Byte(),
						SpeedLimitKph = r.Double(),
						SpeedFromPosition = r.Double(),
						SpeedToPosition = r.Double(),
						SpeedIsRestricted = r.Bool(),
						Hold = (AiHoldKind)r.Byte(),
						HoldPosition = r.Double(),
						HoldLabel = r.String(),
						SkipSerial = r.Int(),
						SkipConsumedSerial = r.Int(),
						DepartureSerial = r.Int(),
						DepartureConsumedSerial = r.Int(),
						ReturnToPlayer = r.Bool(),
						ReturningPlayerId = r.Int(),
						ReturningPlayerName = r.String(),
						CompleteRun = r.Bool(),
						CompleteRunBy = r.String(),
						LastCommandBy = r.String(),
						UpdatedUnixMs = r.Long(),
						Revision = r.Int(),
						Immobilized = r.Bool(),
						JumpSerial = r.Int(),
						JumpConsumedSerial = r.Int(),
						JumpStationIndex = r.Int(),
						AlertSerial = r.Int(),
						AlertAcknowledgedSerial = r.Int(),
						AlertReason = r.String(),
						AlertRaisedUnixMs = r.Long(),
						AlertAcknowledgedBy = r.String(),
						TakeOverApprovedBy = r.String()
					};

					int speedControlCount = r.Int();
					// A speed-control count outside 0..1024 rejects the whole record with null
					// rather than clamping, because reading a wrong number of entries would shift
					// every later field.
					if (speedControlCount < 0 || speedControlCount > 1024) return null;
					for (var i = 0; i < speedControlCount; i++)
					{
						snapshot.SpeedControls.Add(new AiSpeedControlData
						{
							Id = r.Int(),
							SpeedKph = r.Double(),
							FromPosition = r.Double(),
							ToPosition = r.Double(),
							SetBy = r.String(),
							SetUnixMs = r.Long(),
						});
					}
					int nextSpeedControlId = r.Int();
					// An id of 1 or less is raised to 1: a sent 0 or -5 becomes 1, while 7 stays
					// 7. NextHornEventId gets the same floor below.
					snapshot.NextSpeedControlId = nextSpeedControlId > 1 ? nextSpeedControlId : 1;
					snapshot.IdleLevel = (AiIdleLevel)r.Byte();
					snapshot.IdleSinceUnixMs = r.Long();
					snapshot.IdleSerial = r.Int();

					int hornEventCount = r.Int();
					// Horn events use the same 0..1024 bound as the speed controls; a count
					// outside it returns null.
					if (hornEventCount < 0 || hornEventCount > 1024) return null;
					for (var i = 0; i < hornEventCount; i++)
					{
						snapshot.HornEvents.Add(new AiHornEventData
						{
							Id = r.Int(),
							Position = r.Double(),
							Horn = (AiHornType)r.Byte(),
							DurationSeconds = r.Double(),
							Pattern = r.String(),
							Direction = (AiHornDirection)r.Byte(),
							Enabled = r.Bool(),
							Fired = r.Bool(),
							FiredUnixMs = r.Long(),
							SetBy = r.String(),
							SetUnixMs = r.Long(),
							LastSoundedUnixMs = r.Long(),
						});
					}
					int nextHornEventId = r.Int();
					snapshot.NextHornEventId = nextHornEventId > 1 ? nextHornEventId : 1;
					snapshot.HoldDoorsOpen = r.Bool();
					snapshot.DoorReopenSeconds = r.Double();
					snapshot.DoorSettingsBy = r.String();
					snapshot.CloseDoorsSerial = r.Int();
					snapshot.CloseDoorsConsumedSerial = r.Int();
					snapshot.DoorReopenSpent = r.Bool();
					snapshot.DoorReopenedUnixMs = r.Long();
					int doorReopenStationIndex = r.Int();
					// The station index is always consumed from the stream, but it is kept only
					// when DoorReopenSpent is true; otherwise it becomes -1. Reading it in both
					// cases keeps the fields that follow aligned.
					snapshot.DoorReopenStationIndex = snapshot.DoorReopenSpent ? doorReopenStationIndex : -1;
					snapshot.WorkZoneId = r.Int();
					snapshot.WorkZoneInstruction = (AiWorkZoneInstruction)r.Byte();
					snapshot.WorkZoneSpeedKph = r.Double();
					snapshot.WorkZoneBrakeEarly = r.Bool();
					snapshot.WorkZoneSoundHorn = r.Bool();
					snapshot.WorkZoneHornMetres = r.Double();
					snapshot.WorkZoneResumeAfter = r.Bool();
					snapshot.WorkZoneAskSerial = r.Int();
					snapshot.WorkZoneReleaseSerial = r.Int();
					snapshot.WorkZoneReleaseConsumedSerial = r.Int();
					snapshot.WorkZoneBypassSerial = r.Int();
					snapshot.WorkZoneBypassConsumedSerial = r.Int();
					snapshot.WorkZoneInstructionBy = r.String();
					snapshot.WorkZoneInstructionUnixMs = r.Long();
					snapshot.HandBackDeadlineUnixMs = r.Long();
					int handBackStationIndex = r.Int();
					// Same pattern: HandBackStationIndex survives only when HandBackDeadlineUnixMs
					// is positive. A deadline of 0 with index 12 on the wire decodes as -1.
					snapshot.HandBackStationIndex = snapshot.HandBackDeadlineUnixMs > 0L
						? handBackStationIndex : -1;
					snapshot.HandBackLapsedUnixMs = r.Long();
					snapshot.ForceControl = r.Bool();
					snapshot.ForceControlBy = r.String();
					snapshot.ForceControlUnixMs = r.Long();
					// The chosen hand-back spot only counts while a hand-back deadline is set.
					double handBackPosition = r.HasMore ? r.Double() : double.NaN;
					// If the stream has ended, HandBackPosition is NaN either way. If the value is
					// present, it is still replaced by NaN unless the hand-back deadline is
					// positive.
					snapshot.HandBackPosition = snapshot.HandBackDeadlineUnixMs > 0L
						? handBackPosition : double.NaN;

					snapshot.RequestSerial = r.Int();
					snapshot.RequestKind = (AiRequestKind)r.Byte();
					snapshot.RequestState = (AiRequestState)r.Byte();
					snapshot.RequestRaisedUnixMs = r.Long();
					snapshot.RequestReason = r.String() ?? string.Empty;
					snapshot.RequestHoldUntilUnixMs = r.Long();
					snapshot.RequestSinceUnixMs = r.Long();
					// When no bytes remain, station and section indexes fall back to -1 and
					// positions to NaN. A decoded -1 or NaN therefore means not known, rather than
					// index zero or position zero.
					snapshot.RequestStationIndex = r.HasMore ? r.Int() : -1;
					snapshot.RequestStopPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.RequestOvershootMetres = r.Double();
					snapshot.RequestCarsAtPlatform = r.Int();
					snapshot.RequestSection = r.HasMore ? r.Int() : -1;
					snapshot.RequestCondition = (AiSignalCondition)r.Byte();
					snapshot.RequestIndication = (AiSignalIndication)r.Byte();
					snapshot.RequestFailureEffect = (SignalFailureEffect)r.Byte();
					// `!r.HasMore || r.Bool()` defaults to true: an exhausted stream reports the
					// section device as active, and only a false on the wire turns it off. Because
					// of short-circuiting, the Bool is read only when bytes remain.
					snapshot.RequestSectionDeviceActive = !r.HasMore || r.Bool();
					snapshot.RequestSignalPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.RequestDistance = r.HasMore ? r.Double() : double.NaN;
					snapshot.RequestLastSignalSection = r.HasMore ? r.Int() : -1;
					snapshot.RequestLastSignalIndication = (AiSignalIndication)r.Byte();
					snapshot.RequestNextSignalSection = r.HasMore ? r.Int() : -1;
					snapshot.RequestNextSignalIndication = (AiSignalIndication)r.Byte();
					snapshot.RequestEnd = (AiRequestEnd)r.Byte();
					snapshot.AnswerSerial = r.Int();
					snapshot.AnswerRequestSerial = r.Int();
					snapshot.AnswerInstruction = (AiRequestInstruction)r.Byte();
					snapshot.AnswerSpeedKph = r.Double();
					snapshot.AnswerApproachSpeedKph = r.Double();
					snapshot.AnswerStopSeconds = r.Double();
					snapshot.AnswerMaxHoldSeconds = r.Double();
					snapshot.AnswerBy = r.String() ?? string.Empty;
					snapshot.AnswerUnixMs = r.Long();
					snapshot.AnswerConsumedSerial = r.Int();
					snapshot.RestrictionDoneSerial = r.Int();
					snapshot.SafetyStopPhase = (AiSafetyStopPhase)r.Byte();
					snapshot.SafetyStopPhaseSinceUnixMs = r.Long();
					snapshot.PassSection = r.HasMore ? r.Int() : -1;
					snapshot.PassLimitKph = r.Double();
					snapshot.PassSerial = r.Int();
					snapshot.PassBy = r.String() ?? string.Empty;
					snapshot.PassUnixMs = r.Long();
					snapshot.PassedSerial = r.Int();
					snapshot.PassedSection = r.HasMore ? r.Int() : -1;
					snapshot.PassedUnixMs = r.Long();
					snapshot.FollowUpArmed = r.Bool();
					snapshot.RecoverySerial = r.Int();
					snapshot.RecoveryConsumedSerial = r.Int();
					snapshot.RecoveryMode = (AiRecoveryMode)r.Byte();
					snapshot.RecoveryBy = r.String() ?? string.Empty;
					snapshot.RecoveryUnixMs = r.Long();
					snapshot.RecoveryCount = r.Int();
					snapshot.RecoveryOutcome = (AiRecoveryOutcome)r.Byte();
					snapshot.RecoveryBlock = (AiRecoveryBlock)r.Byte();
					snapshot.RecoveryDetail = r.String() ?? string.Empty;
					snapshot.DwellSeconds = r.Double();
					snapshot.DwellSetBy = r.String() ?? string.Empty;
					snapshot.ReturningPlayerJoinedUnixMs = r.Long();
					snapshot.ClaimBasis = (AiClaimBasis)r.Byte();
					snapshot.ClaimConfirmedBy = r.String() ?? string.Empty;
					snapshot.ClaimCandidateId = r.HasMore ? r.Int() : -1;
					snapshot.ClaimCandidateName = r.String() ?? string.Empty;
					snapshot.ClaimCandidateJoinedUnixMs = r.Long();
					snapshot.ClaimCandidateBasis = (AiClaimBasis)r.Byte();
					// From here the journey is read in the writer's order: path, steps done,
					// phase, arrival time, connection ids, the crossover fields, then protections
					// and actions. Any helper that fails turns the whole record into null.
					if (!ReadJourney(r, out snapshot.Journey)) return null;
					snapshot.JourneyStepsDone = r.Int();
					snapshot.JourneyPhase = (AiJourneyPhase)r.Byte();
					snapshot.JourneyArrivedUnixMs = r.Long();
					if (!ReadConnectionIds(r, snapshot.Journey)) return null;
					snapshot.RequestCrossoverId = r.String() ?? string.Empty;
					snapshot.RequestCrossoverRail = r.Int();
					snapshot.RequestCrossoverPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.RequestCrossoverCause = (CrossoverHoldCause)r.Byte();
					snapshot.RequestCrossoverDetail = r.String() ?? string.Empty;
					if (!ReadProtections(r, snapshot.Journey)) return null;
					if (!ReadJourneyActions(r, snapshot.Journey)) return null;
					if (!ReadSpecialInstructions(r, out snapshot.SpecialInstructions)) return null;
					if (!ReadSpecialProgress(r, out snapshot.SpecialInstructionProgress)) return null;
					snapshot.SpecialInstructionsBy = r.String() ?? string.Empty;
					snapshot.SpecialInstructionsUnixMs = r.Long();
					snapshot.SpecialInstructionsProfile = r.String() ?? string.Empty;
					// The AI path is a second journey with its own four sections, read with the
					// same helpers and in the same order. It is decoded into its own object,
					// separate from snapshot.Journey.
					if (!ReadJourney(r, out snapshot.AiPath)) return null;
					if (!ReadConnectionIds(r, snapshot.AiPath)) return null;
					if (!ReadProtections(r, snapshot.AiPath)) return null;
					if (!ReadJourneyActions(r, snapshot.AiPath)) return null;
					snapshot.AiPathBy = r.String() ?? string.Empty;
					double reclaimPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.ReclaimPosition = reclaimPosition;
					snapshot.ReclaimDenied = r.String() ?? string.Empty;
					snapshot.ReclaimDeniedUnixMs = r.Long();
					snapshot.AutoReclaim = (AutoReclaimState)r.Byte();
					snapshot.AutoReclaimLocation = (AutoReclaimLocation)r.Byte();
					if (r.HasMore) snapshot.AutoReclaimStationIndex = r.Int();
					if (r.HasMore) snapshot.AutoReclaimSignalSection = r.Int();
					if (r.HasMore) snapshot.AutoReclaimPosition = r.Double();
					snapshot.AutoReclaimLabel = r.String() ?? string.Empty;
					snapshot.AutoReclaimTransfer = r.Bool();
					snapshot.AutoReclaimNotify = r.Bool();
					snapshot.AutoReclaimCancelOnDisconnect = r.Bool();
					snapshot.AutoReclaimBy = r.String() ?? string.Empty;
					snapshot.AutoReclaimUnixMs = r.Long();
					snapshot.AutoReclaimMet = (AutoReclaimConditions)r.Byte();
					snapshot.AutoReclaimDetail = r.String() ?? string.Empty;
					snapshot.AutoReclaimSinceUnixMs = r.Long();
					snapshot.StartHoldUntilUnixMs = r.Long();
					// A switch list must either be empty or cover its list in full;
					// anything in between is damage.
					int flags = r.Int();
					// With three speed controls decoded earlier, flags may be 3, giving each
					// control its Enabled and Unit, or 0, leaving all at defaults. A value of 2 or
					// 4 returns null.
					if (flags != 0 && flags != snapshot.SpeedControls.Count) return null;
					for (int i = 0; i < flags; i++)
					{
						snapshot.SpeedControls[i].Enabled = r.Bool();
						snapshot.SpeedControls[i].Unit = AiSpeedUnits.Known((AiSpeedUnit)r.Byte());
					}

					int hornFlags = r.Int();
					// Horn switches follow the same rule against HornEvents.Count: either none or
					// exactly one per event.
					if (hornFlags != 0 && hornFlags != snapshot.HornEvents.Count) return null;
					for (int i = 0; i < hornFlags; i++)
					{
						snapshot.HornEvents[i].OneShot = r.Bool();
					}
					return snapshot;
				});

			// A status report for one train. Four id lists, active and completed speed controls
			// and fired and cleared horn events, are each written as a count followed by that many
			// Ints, with a null list sent as zero.
			PayloadRegistry.Register(PayloadId.AiStatus,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Byte((byte)d.Status);
					w.String(d.Detail);
					w.Int(d.StationIndex);
					w.Bool(d.AwaitingDeparture);
					w.Bool(d.ReadyForHandBack);
					w.Bool(d.RunComplete);
					w.Int(d.SkipConsumedSerial);
					w.Int(d.DepartureConsumedSerial);
					w.Bool(d.Driving);
					w.Double(d.TrackPosition);
					w.Double(d.SpeedKph);
					w.Int(d.JumpConsumedSerial);
					w.String(d.AlertReason);
					var activeControls = d.ActiveSpeedControls ?? new List<int>();
					w.Int(activeControls.Count);
					foreach (int controlId in activeControls) w.Int(controlId);
					var completedControls = d.CompletedSpeedControls ?? new List<int>();
					w.Int(completedControls.Count);
					foreach (int controlId in completedControls) w.Int(controlId);
					w.Byte((byte)d.Cause);
					var firedHornEvents = d.FiredHornEvents ?? new List<int>();
					w.Int(firedHornEvents.Count);
					foreach (int eventId in firedHornEvents) w.Int(eventId);
					var clearedHornEvents = d.ClearedHornEvents ?? new List<int>();
					w.Int(clearedHornEvents.Count);
					foreach (int eventId in clearedHornEvents) w.Int(eventId);
					w.Byte((byte)d.LeftDoorPhase);
					w.Byte((byte)d.RightDoorPhase);
					w.Byte((byte)d.PlatformSide);
					w.Bool(d.DoorsHeldOpen);
					w.Double(d.StandingSeconds);
					w.Double(d.SecondsPastDeparture);
					w.Int(d.CloseDoorsConsumedSerial);
					w.Bool(d.DoorsReopened);
					w.Byte((byte)d.DoorBlock);
					w.Int(d.WorkZoneReleaseConsumedSerial);
					w.Int(d.WorkZoneBypassConsumedSerial);
					w.Int(d.RailIndex);
					w.Double(d.HandBackPosition);
					w.Int(d.OvershootStationIndex);
					w.Double(d.OvershootStopPosition);
					w.Double(d.OvershootMetres);
					w.Double(d.OvershootSeconds);
					w.Int(d.CarsAtPlatform);
					w.Int(d.ConditionSection);
					w.Byte((byte)d.ConditionKind);
					w.Byte((byte)d.ConditionIndication);
					w.Byte((byte)d.ConditionFailureEffect);
					w.Bool(d.ConditionSectionDeviceActive);
					w.Double(d.ConditionSignalPosition);
					w.Double(d.ConditionDistance);
					w.Int(d.LastSignalSection);
					w.Byte((byte)d.LastSignalIndication);
					w.Int(d.NextSignalSection);
					w.Byte((byte)d.NextSignalIndication);
					w.Int(d.FollowUpArrivedSection);
					w.Int(d.AnswerConsumedSerial);
					w.Byte((byte)d.SafetyStopPhase);
					w.Double(d.SafetyStopPhaseSeconds);
					w.Int(d.PassedSerial);
					w.Double(d.PassedPosition);
					w.Double(d.PassedSpeedKph);
					w.Int(d.RestrictionDoneSerial);
					w.Int(d.RecoveryConsumedSerial);
					w.Byte((byte)d.RecoveryOutcome);
					w.Byte((byte)d.RecoveryBlock);
					w.String(d.RecoveryDetail);
					// The timetable, said as the instants themselves rather than as
					// offsets on the train's own clock.
					w.Long(d.ArrivedUnixMs);
					w.Long(d.DepartureDueUnixMs);
					w.Long(d.ScheduledDepartureUnixMs);
					w.Double(d.DwellSeconds);
					w.Byte((byte)d.DwellSource);
					// The journey's progress.
					w.Int(d.JourneyStepsDone);
					w.Byte((byte)d.JourneyPhase);
					w.Long(d.JourneyArrivedUnixMs);
					// The crossover's answer.
					w.Byte((byte)d.CrossoverState);
					w.String(d.CrossoverConnectionId);
					w.Int(d.CrossoverToRail);
					w.Double(d.CrossoverHoldPosition);
					w.Double(d.CrossoverFoulingPosition);
					w.Byte((byte)d.CrossoverCause);
					w.String(d.CrossoverReason);
					w.String(d.JourneyKey);
					w.Byte((byte)d.JunctionState);
					w.String(d.JunctionConnectionId);
					w.Double(d.JunctionLimitKph);
					w.Int(d.JourneyOverrunStep);
					w.Double(d.JourneyOverrunMetres);
					w.Long(d.JourneyOverrunUnixMs);
					// The protection overrides.
					w.Byte((byte)d.OverrideOffer);
					w.String(d.OverrideReason);
					// Override signals use the WriteProtectionSignals and ReadProtectionSignals
					// pair that crossover reservations and reservation requests also use. That
					// layout has to change in step across all three codecs.
					WriteProtectionSignals(w, d.OverrideSignals);
					w.String(d.OverridePlayerName);
					w.Double(d.OverridePlayerFront);
				},
				r =>
				{
					var snapshot = new AiStatusData
					{
						TrainId = r.Int(),
						Status = (AiStatus)r.Byte(),
						Detail = r.String(),
						StationIndex = r.Int(),
						AwaitingDeparture = r.Bool(),
						ReadyForHandBack = r.Bool(),
						RunComplete = r.Bool(),
						SkipConsumedSerial = r.Int(),
						DepartureConsumedSerial = r.Int(),
						Driving = r.Bool(),
						TrackPosition = r.Double(),
						SpeedKph = r.Double(),
						JumpConsumedSerial = r.Int(),
						AlertReason = r.String()
					};
					int activeControlCount = r.Int();
					// Each id list is bounded to 0..1024 entries; a count outside that range
					// rejects the whole status with null.
					if (activeControlCount < 0 || activeControlCount > 1024) return null;
					for (var i = 0; i < activeControlCount; i++) snapshot.ActiveSpeedControls.Add(r.Int());
					int completedControlCount = r.Int();
					if (completedControlCount < 0 || completedControlCount > 1024) return null;
					for (var i = 0; i < completedControlCount; i++) snapshot.CompletedSpeedControls.Add(r.Int());
					snapshot.Cause = (AiIdleCause)r.Byte();
					int firedHornCount = r.Int();
					if (firedHornCount < 0 || firedHornCount > 1024) return null;
					for (var i = 0; i < firedHornCount; i++) snapshot.FiredHornEvents.Add(r.Int());
					int clearedHornCount = r.Int();
					if (clearedHornCount < 0 || clearedHornCount > 1024) return null;
					for (var i = 0; i < clearedHornCount; i++) snapshot.ClearedHornEvents.Add(r.Int());
					snapshot.LeftDoorPhase = (DoorPhase)r.Byte();
					snapshot.RightDoorPhase = (DoorPhase)r.Byte();
					snapshot.PlatformSide = (AiPlatformSide)r.Byte();
					snapshot.DoorsHeldOpen = r.Bool();
					snapshot.StandingSeconds = r.Double();
					snapshot.SecondsPastDeparture = r.Double();
					snapshot.CloseDoorsConsumedSerial = r.Int();
					snapshot.DoorsReopened = r.Bool();
					snapshot.DoorBlock = (AiDoorBlock)r.Byte();
					snapshot.WorkZoneReleaseConsumedSerial = r.Int();
					snapshot.WorkZoneBypassConsumedSerial = r.Int();
					snapshot.RailIndex = r.Int();
					// When the stream has ended, positions fall back to NaN and indexes to -1.
					// Plain measurements such as OvershootMetres and OvershootSeconds have no
					// fallback.
					snapshot.HandBackPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.OvershootStationIndex = r.HasMore ? r.Int() : -1;
					snapshot.OvershootStopPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.OvershootMetres = r.Double();
					snapshot.OvershootSeconds = r.Double();
					snapshot.CarsAtPlatform = r.Int();
					snapshot.ConditionSection = r.HasMore ? r.Int() : -1;
					snapshot.ConditionKind = (AiSignalCondition)r.Byte();
					snapshot.ConditionIndication = (AiSignalIndication)r.Byte();
					snapshot.ConditionFailureEffect = (SignalFailureEffect)r.Byte();
					// Defaults to true when nothing remains, the same rule as
					// RequestSectionDeviceActive in AiOrders.
					snapshot.ConditionSectionDeviceActive = !r.HasMore || r.Bool();
					snapshot.ConditionSignalPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.ConditionDistance = r.HasMore ? r.Double() : double.NaN;
					snapshot.LastSignalSection = r.HasMore ? r.Int() : -1;
					snapshot.LastSignalIndication = (AiSignalIndication)r.Byte();
					snapshot.NextSignalSection = r.HasMore ? r.Int() : -1;
					snapshot.NextSignalIndication = (AiSignalIndication)r.Byte();
					snapshot.FollowUpArrivedSection = r.HasMore ? r.Int() : -1;
					snapshot.AnswerConsumedSerial = r.Int();
					snapshot.SafetyStopPhase = (AiSafetyStopPhase)r.Byte();
					snapshot.SafetyStopPhaseSeconds = r.Double();
					snapshot.PassedSerial = r.Int();
					snapshot.PassedPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.PassedSpeedKph = r.Double();
					snapshot.RestrictionDoneSerial = r.Int();
					snapshot.RecoveryConsumedSerial = r.Int();
					snapshot.RecoveryOutcome = (AiRecoveryOutcome)r.Byte();
					snapshot.RecoveryBlock = (AiRecoveryBlock)r.Byte();
					snapshot.RecoveryDetail = r.String() ?? string.Empty;
					snapshot.ArrivedUnixMs = r.Long();
					snapshot.DepartureDueUnixMs = r.Long();
					snapshot.ScheduledDepartureUnixMs = r.Long();
					snapshot.DwellSeconds = r.Double();
					snapshot.DwellSource = (AiDwellSource)r.Byte();
					snapshot.JourneyStepsDone = r.Int();
					snapshot.JourneyPhase = (AiJourneyPhase)r.Byte();
					snapshot.JourneyArrivedUnixMs = r.Long();
					snapshot.CrossoverState = (CrossoverState)r.Byte();
					snapshot.CrossoverConnectionId = r.String() ?? string.Empty;
					snapshot.CrossoverToRail = r.Int();
					snapshot.CrossoverHoldPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.CrossoverFoulingPosition = r.HasMore ? r.Double() : double.NaN;
					snapshot.CrossoverCause = (CrossoverHoldCause)r.Byte();
					snapshot.CrossoverReason = r.String() ?? string.Empty;
					snapshot.JourneyKey = r.String() ?? string.Empty;
					snapshot.JunctionState = (JunctionSpeedState)r.Byte();
					snapshot.JunctionConnectionId = r.String() ?? string.Empty;
					snapshot.JunctionLimitKph = r.Double();
					// JourneyOverrunStep keeps the AiStatusData default when the stream has ended,
					// rather than the -1 fallback used for the section indexes.
					if (r.HasMore) snapshot.JourneyOverrunStep = r.Int();
					snapshot.JourneyOverrunMetres = r.Double();
					snapshot.JourneyOverrunUnixMs = r.Long();
					snapshot.OverrideOffer = (CrossoverOverrideOffer)r.Byte();
					snapshot.OverrideReason = r.String() ?? string.Empty;
					// A protection-signal list that fails to read returns null for the whole
					// status.
					if (!ReadProtectionSignals(r, out snapshot.OverrideSignals)) return null;
					snapshot.OverridePlayerName = r.String() ?? string.Empty;
					snapshot.OverridePlayerFront = r.HasMore ? r.Double() : double.NaN;
					return snapshot;
				});

			// The timetable is written in layers, each after the last: the pass list, then the
			// stop list with run identity and service status, then the visit record, and finally
			// RunKey. The reader stops cleanly at each layer boundary when no bytes remain and
			// returns what it has read so far.
			PayloadRegistry.Register(PayloadId.AiTimetable,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.String(d.Name);
					var passes = d.Passes ?? new List<TimetablePass>();
					w.Int(passes.Count);
					foreach (var pass in passes)
					{
						w.Int(pass.StationIndex);
						w.String(pass.StationName);
					}
					var stops = d.Stops ?? new List<TimetableStopData>();
					w.Int(stops.Count);
					foreach (var stop in stops)
					{
						// A null stop is written as a default TimetableStopData, so the count and
						// the run of records stay in step. Visits get the same treatment below.
						var s = stop ?? new TimetableStopData();
						w.Int(s.StationIndex);
						w.String(s.StationName);
						w.Bool(s.Pass);
						w.Int(s.ArriveOffsetSeconds);
						w.Int(s.DepartOffsetSeconds);
					}
					w.String(d.RunId);
					w.String(d.CallSign);
					w.String(d.JobAssignment);
					w.Byte((byte)d.ServiceStatus);
					w.Int(d.OnTimeSeconds);
					w.Int(d.OffTimeSeconds);
					var visits = d.Visits ?? new List<TimetableVisitData>();
					w.Int(visits.Count);
					foreach (var visit in visits)
					{
						var v = visit ?? new TimetableVisitData();
						w.Int(v.StationIndex);
						w.Long(v.ArrivedUnixMs);
						w.Long(v.DepartedUnixMs);
						w.Long(v.PassedUnixMs);
						w.Bool(v.Jumped);
					}
					w.String(d.RunKey ?? string.Empty);
				},
				r =>
				{
					var d = new TrainTimetableData
					{
						TrainId = r.Int(),
						Name = r.String(),
					};
					int count = r.Int();
					// A pass count outside 0..10000 is treated as zero entries rather than
					// rejected, and the reader moves straight on to the stop list.
					if (count < 0 || count > 10000) count = 0;
					for (var i = 0; i < count; i++)
					{
						d.Passes.Add(new TimetablePass
						{
							StationIndex = r.Int(),
							StationName = r.String(),
						});
					}

					// Appended after the ordered pass list. A payload from an older
					// deployment simply ends here.
					if (!r.HasMore) return d;
					int stopCount = r.Int();
					if (stopCount < 0 || stopCount > 10000) stopCount = 0;
					// The stop loop also ends once the stream runs out, so a truncated list yields
					// only the stops that began before the end. No null is returned here.
					for (var i = 0; i < stopCount && r.HasMore; i++)
					{
						d.Stops.Add(new TimetableStopData
						{
							StationIndex = r.Int(),
							StationName = r.String(),
							Pass = r.Bool(),
							ArriveOffsetSeconds = r.Int(),
							DepartOffsetSeconds = r.Int(),
						});
					}
					if (r.HasMore) d.RunId = r.String() ?? string.Empty;
					if (r.HasMore) d.CallSign = r.String() ?? string.Empty;
					if (r.HasMore) d.JobAssignment = r.String() ?? string.Empty;
					if (r.HasMore) d.ServiceStatus = (TrainServiceStatus)r.Byte();
					if (r.HasMore) d.OnTimeSeconds = r.Int();
					if (r.HasMore) d.OffTimeSeconds = r.Int();
					// The visit record - appended last, so an older decoder never
					// reaches it.
					if (!r.HasMore) return d;
					int visitCount = r.Int();
					// An out-of-range visit count ends decoding with the data read so far instead
					// of returning null; RunKey is then left unread.
					if (visitCount < 0
						|| visitCount > 10000) return d;
					for (var i = 0; i < visitCount; i++)
					{
						// Checked before each visit, so a truncated visit list returns the visits
						// decoded up to that point.
						if (!r.HasMore) return d;
						d.Visits.Add(new TimetableVisitData
						{
							StationIndex = r.Int(),
							ArrivedUnixMs = r.Long(),
							DepartedUnixMs = r.Long(),
							PassedUnixMs = r.Long(),
							Jumped = r.Bool(),
						});
					}

					// The train's run key, appended last. An empty key means the
					// train does not know its file yet.
					if (r.HasMore) d.RunKey = r.String() ?? string.Empty;
					return d;
				});

			// A work zone travels as one flat record of nine mandatory fields. Removed is a flag
			// inside the record rather than a separate message.
			PayloadRegistry.Register(PayloadId.AiWorkZone,
				(w, d) =>
				{
					w.Int(d.Id);
					w.String(d.Name);
					w.Double(d.FromPosition);
					w.Double(d.ToPosition);
					w.Double(d.SpeedKph);
					w.Bool(d.Active);
					w.Bool(d.Removed);
					w.String(d.SetBy);
					w.Long(d.SetUnixMs);
				},
				r => new AiWorkZoneData
				{
					Id = r.Int(),
					Name = r.String(),
					FromPosition = r.Double(),
					ToPosition = r.Double(),
					SpeedKph = r.Double(),
					Active = r.Bool(),
					Removed = r.Bool(),
					SetBy = r.String(),
					SetUnixMs = r.Long()
				});

			// SpawnProbeResult begins with the same ProbeId field. LocationKind travels as one
			// byte and is cast back to SpawnLocationKind.
			PayloadRegistry.Register(PayloadId.SpawnProbe,
				(w, d) =>
				{
					w.Int(d.ProbeId);
					w.String(d.TrainFolder);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.Int(d.RailIndex);
					w.Byte((byte)d.LocationKind);
					w.Double(d.TrackPosition);
					w.Int(d.SignalSection);
					w.Bool(d.ForPlayer);
					w.Bool(d.RunsDown);
				},
				r =>
				{
					var d = new SpawnProbeData
					{
						ProbeId = r.Int(),
						TrainFolder = r.String(),
						StationIndex = r.Int(),
						StationName = r.String(),
						RailIndex = r.Int(),
						LocationKind = (SpawnLocationKind)r.Byte(),
					};
					if (r.HasMore) d.TrackPosition = r.Double();
					if (r.HasMore) d.SignalSection = r.Int();
					d.ForPlayer = r.Bool();
					d.RunsDown = r.Bool();
					return d;
				});

			PayloadRegistry.Register(PayloadId.SpawnProbeResult,
				(w, d) =>
				{
					w.Int(d.ProbeId);
					w.Bool(d.Clear);
					w.String(d.Reason);
					w.Double(d.Position);
					w.Double(d.ConsistLength);
					w.Bool(d.Impossible);
					// Seen ids and unloadable trains each go out as a count followed by a run. A
					// null unloadable entry is written as TrainId 0 with a null reason string.
					var seen = d.Seen ?? new List<int>();
					w.Int(seen.Count);
					foreach (int id in seen) w.Int(id);
					var unloadable = d.Unloadable ?? new List<SpawnUnloadableTrain>();
					w.Int(unloadable.Count);
					foreach (var e in unloadable)
					{
						w.Int(e != null ? e.TrainId : 0);
						w.String(e != null ? e.Reason : null);
					}

					// GUARDED TAIL: a reader that stops at the preceding fields
					// decodes every value it knows.
					w.Double(d.OccupiedSpan);
					w.Double(d.Front);
				},
				r =>
				{
					var d = new SpawnProbeResultData
					{
						ProbeId = r.Int(),
						Clear = r.Bool(),
						Reason = r.String(),
						Position = r.Double(),
						ConsistLength = r.Double(),
						Impossible = r.Bool(),
					};
					int seen = r.Int();
					// Counts outside 0..10000 for either list are treated as zero rather than
					// rejecting the result.
					if (seen < 0 || seen > 10000) seen = 0;
					for (var i = 0; i < seen; i++)
					{
						d.Seen.Add(r.Int());
					}
					int bad = r.Int();
					if (bad < 0 || bad > 10000) bad = 0;
					for (var i = 0; i < bad; i++)
					{
						d.Unloadable.Add(new SpawnUnloadableTrain
						{
							TrainId = r.Int(),
							Reason = r.String(),
						});
					}

					// Guarded: a result from an older deployment simply ends
					// where it did.
					if (r.HasMore) d.OccupiedSpan = r.Double();
					if (r.HasMore) d.Front = r.Double();
					return d;
				});

			// Folders and Lengths are two separate counted lists with the set-down station between
			// them. A null list goes out as count 0.
			PayloadRegistry.Register(PayloadId.TrainCatalogue,
				(w, d) =>
				{
					var folders = d.Folders ?? new List<string>();
					w.Int(folders.Count);
					foreach (string folder in folders) w.String(folder);

					w.Int(d.SetDownStationIndex);
					w.String(d.SetDownStationName);

					var lengths = d.Lengths ?? new List<double>();
					w.Int(lengths.Count);
					foreach (double metres in lengths) w.Double(metres);
				},
				r =>
				{
					var d = new TrainCatalogueData();
					int folders = r.Int();
					// Folder and length counts outside 0..10000 are read as zero entries instead
					// of rejecting the catalogue.
					if (folders < 0 || folders > 10000) folders = 0;
					for (var i = 0; i < folders; i++)
					{
						d.Folders.Add(r.String());
					}

					if (r.HasMore) d.SetDownStationIndex = r.Int();
					if (r.HasMore) d.SetDownStationName = r.String();

					int lengths = r.Int();
					if (lengths < 0 || lengths > 10000) lengths = 0;
					for (var i = 0; i < lengths; i++)
					{
						d.Lengths.Add(r.Double());
					}
					return d;
				});

			// This codec rejects rather than repairs: a bad count, or a stream that ends inside a
			// list, makes the reader return null. A stream that ends exactly at a tail boundary
			// returns what was read up to there.
			PayloadRegistry.Register(PayloadId.SpawnRequests,
				(w, d) =>
				{
					w.Byte((byte)d.HostState);
					var catalogue = d.Catalogue ?? new List<string>();
					w.Int(catalogue.Count);
					foreach (string folder in catalogue) w.String(folder);
					var requests = d.Requests ?? new List<SpawnRequestRecord>();
					w.Int(requests.Count);
					foreach (var request in requests)
					{
						// A null request is written as a default SpawnRequestRecord, so the
						// request count still matches the number of records that follow.
						var rec = request ?? new SpawnRequestRecord();
						w.Int(rec.Id);
						w.Byte((byte)rec.State);
						w.String(rec.TrainFolder);
						w.Int(rec.StationIndex);
						w.String(rec.StationName);
						w.String(rec.DisplayName);
						w.String(rec.RunId);
						w.String(rec.CallSign);
						w.String(rec.Timetable);
						w.String(rec.RequestedBy);
						w.Long(rec.RequestedUnixMs);
						w.String(rec.WaitingReason);
						w.Long(rec.LastCheckedUnixMs);
						w.Int(rec.Checks);
						w.Int(rec.TrainId);
						w.String(rec.TrainUserName);
						w.String(rec.EndReason);
						w.Long(rec.EndedUnixMs);
					}

					// GUARDED TAIL. The station the spawn gate sets a train down at:
					// name and index ride together.
					w.Int(d.SetDownStationIndex);
					w.String(d.SetDownStationName);

					// GUARDED TAIL. One length per cached consist folder, in the
					// order the folders travel.
					var lengths = d.CatalogueLengths ?? new List<double>();
					w.Int(lengths.Count);
					foreach (double metres in lengths) w.Double(metres);

					// GUARDED TAIL. Each request's place, then, as its own counted
					// run, each place's rail.
					var places = d.Places ?? new List<SpawnRequestPlace>();
					w.Int(places.Count);
					foreach (var place in places)
					{
						var arrangement = place ?? new SpawnRequestPlace();
						w.Byte((byte)arrangement.LocationKind);
						w.Double(arrangement.TrackPosition);
						w.Int(arrangement.SignalSection);
						w.Int(arrangement.PlayerId);
					}
					// Places are counted twice: once for the place records and once for their rail
					// indexes. Both counts come from the same list, so they are equal. A null
					// place still contributes a rail of 0.
					w.Int(places.Count);
					foreach (var arrangement in places)
					{
						w.Int(arrangement != null ? arrangement.RailIndex : 0);
					}
				},
				r =>
				{
					var d = new SpawnRequestsData();
					d.HostState = (SpawnHostState)r.Byte();
					int folders = r.Int();
					if (folders < 0 || folders > 10000) return null;
					for (var i = 0; i < folders; i++)
					{
						if (!r.HasMore) return null;
						d.Catalogue.Add(r.String());
					}
					int requests = r.Int();
					// At most 48 requests are accepted; a count of 49 or more, or any negative
					// count, rejects the packet.
					if (requests < 0 || requests > 48) return null;
					for (var i = 0; i < requests; i++)
					{
						if (!r.HasMore) return null;
						var request = new SpawnRequestRecord();
						request.Id = r.Int();
						request.State = (PendingSpawnState)r.Byte();
						request.TrainFolder = r.String();
						request.StationIndex = r.Int();
						request.StationName = r.String();
						request.DisplayName = r.String();
						request.RunId = r.String();
						request.CallSign = r.String();
						request.Timetable = r.String();
						request.RequestedBy = r.String();
						request.RequestedUnixMs = r.Long();
						request.WaitingReason = r.String();
						request.LastCheckedUnixMs = r.Long();
						request.Checks = r.Int();
						request.TrainId = r.Int();
						request.TrainUserName = r.String();
						request.EndReason = r.String();
						request.EndedUnixMs = r.Long();
						d.Requests.Add(request);
					}

					// Guarded: a packet from an older deployment carries none.
					if (r.HasMore) d.SetDownStationIndex = r.Int();
					if (r.HasMore) d.SetDownStationName = r.String();

					// Guarded: a host that predates the lengths sends none.
					if (!r.HasMore) return d;
					int lengths = r.Int();
					if (lengths < 0 || lengths > 10000) return null;
					for (var i = 0; i < lengths; i++)
					{
						if (!r.HasMore) return null;
						d.CatalogueLengths.Add(r.Double());
					}

					// Guarded the same way, one tail further in.
					if (!r.HasMore) return d;
					int arrangements = r.Int();
					if (arrangements < 0 || arrangements > 48) return null;
					for (var i = 0; i < arrangements; i++)
					{
						if (!r.HasMore) return null;
						var arrangement = new SpawnRequestPlace();
						arrangement.LocationKind = (SpawnLocationKind)r.Byte();
						arrangement.TrackPosition = r.Double();
						arrangement.SignalSection = r.Int();
						arrangement.PlayerId = r.Int();
						d.Places.Add(arrangement);
					}

					// The places' rails, as their own strict run.
					if (!r.HasMore) return d;
					int rails = r.Int();
					// The rail count must equal the number of places already decoded. With 3
					// places, a rail count of 3 fills each RailIndex, and any other count returns
					// null.
					if (rails != d.Places.Count) return null;
					for (var i = 0; i < rails; i++)
					{
						if (!r.HasMore) return null;
						d.Places[i].RailIndex = r.Int();
					}
					return d;
				});

			PayloadRegistry.Register(PayloadId.RosterCensus,
				(w, d) =>
				{
					w.Int(d.Serial);
					// A null TrainIds list is written as count 0, which the reader accepts as long
					// as Serial is positive.
					var ids = d.TrainIds ?? new List<int>();
					w.Int(ids.Count);
					foreach (int id in ids) w.Int(id);
				},
				r =>
				{
					var d = new RosterCensusData();
					d.Serial = r.Int();
					int count = r.Int();
					// A serial of zero or less is never sent; one that arrives is dropped.
					if (d.Serial <= 0 || count < 0 || count > RosterCensus.MaximumTrainsOnTheWire) return null;
					for (var i = 0; i < count; i++)
					{
						if (!r.HasMore) return null;
						d.TrainIds.Add(r.Int());
					}
					return d;
				});

			// Same entry layout as the unloadable list inside SpawnProbeResult, but here a bad
			// count, or a stream ending mid-list, returns null instead of an empty list.
			PayloadRegistry.Register(PayloadId.UnloadableTrains,
				(w, d) =>
				{
					var trains = d.Trains ?? new List<SpawnUnloadableTrain>();
					w.Int(trains.Count);
					foreach (var entry in trains)
					{
						w.Int(entry != null ? entry.TrainId : 0);
						w.String(entry != null ? entry.Reason : null);
					}
				},
				r =>
				{
					var d = new UnloadableTrainsData();
					int count = r.Int();
					if (count < 0 || count > 10000) return null;
					for (var i = 0; i < count; i++)
					{
						if (!r.HasMore) return null;
						d.Trains.Add(new SpawnUnloadableTrain
						{
							TrainId = r.Int(),
							Reason = r.String(),
						});
					}
					return d;
				});

			// Only TrackPosition is optional; without it the decoded position is NaN, while the
			// other five fields are read in sequence.
			PayloadRegistry.Register(PayloadId.AiHandBack,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Int(d.PlayerId);
					w.Int(d.StationIndex);
					w.String(d.StationName);
					w.Int(d.RailIndex);
					w.Double(d.TrackPosition);
				},
				r => new HandBackData
				{
					TrainId = r.Int(),
					PlayerId = r.Int(),
					StationIndex = r.Int(),
					StationName = r.String(),
					RailIndex = r.Int(),
					TrackPosition = r.HasMore ? r.Double() : double.NaN,
				});

			#endregion

			#region === Disconnect and Emergency Brake ===

			// Kind is one byte and Detail is free text. Both fields are mandatory.
			PayloadRegistry.Register(PayloadId.Disconnect,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.String(d.Detail);
				},
				r => new DisconnectData
				{
					Kind = (DisconnectKind)r.Byte(),
					Detail = r.String(),
				});

			PayloadRegistry.Register(PayloadId.EmergencyBrakeApplication,
				(w, d) =>
				{
					w.Double(d.TrackPosition);
					w.Double(d.Speed);
					// Appended after the two original fields.
					w.Byte((byte)d.Cause);
				},
				r =>
				{
					var a = new EmergencyBrakeApplicationData
					{
						TrackPosition = r.Double(),
						Speed = r.Double(),
					};
					// An event from a build that predates the cause leaves it to be inferred.
					a.Cause = r.HasMore ? (EmergencyBrakeCause)r.Byte() : EmergencyBrakeCause.Unknown;
					return a;
				});

			#endregion

			#region === Route and Version ===

			PayloadRegistry.Register(PayloadId.RouteFile,
				(w, d) =>
				{
					w.String(d.Content);
					// The file name the server used, carried on every transfer so a client
					// can write its copy under that name.
					w.String(d.RouteFile);
					w.String(d.Fingerprint);
				},
				r =>
				{
					var d = new RouteFileData { Content = r.String() };
					// Older binary producers wrote only the content.
					if (r.HasMore) d.RouteFile = r.String();
					// Older producers wrote name and content.
					if (r.HasMore) d.Fingerprint = r.String();
					return d;
				});

			// Five strings, all mandatory and read in order. The reader does not examine any of
			// them.
			PayloadRegistry.Register(PayloadId.VersionRejection,
				(w, d) =>
				{
					w.String(d.RequiredVersion);
					w.String(d.ClientVersion);
					w.String(d.DownloadUrl);
					w.String(d.PackageUrl);
					w.String(d.PackageSha256);
				},
				r => new VersionRejectionData
				{
					RequiredVersion = r.String(),
					ClientVersion = r.String(),
					DownloadUrl = r.String(),
					PackageUrl = r.String(),
					PackageSha256 = r.String(),
				});

			#endregion

			#region === Chat ===

			// Both fields are guarded: an empty settings message leaves the defaults.
			PayloadRegistry.Register(PayloadId.ChatPreferences,
				(w, d) =>
				{
					w.Bool(d.AllowChat);
					w.Bool(d.AllowPrivateMessages);
				},
				r =>
				{
					var c = new ChatPreferencesData();
					if (r.HasMore) c.AllowChat = r.Bool();
					if (r.HasMore) c.AllowPrivateMessages = r.Bool();
					return c;
				});

			// `TargetClientId` is read only when bytes remain, so a peer that writes
			// only `Reason` and `OriginalMessage` still parses.
			PayloadRegistry.Register(PayloadId.ChatRejection,
				(w, d) =>
				{
					w.String(d.Reason);
					w.Int(d.TargetClientId);
					w.String(d.OriginalMessage);
				},
				r =>
				{
					var d = new ChatRejectionData
					{
						Reason = r.String()
					};

					if (r.HasMore) d.TargetClientId = r.Int();
					d.OriginalMessage = r.String();

					return d;
				});

			#endregion

			#region === Hosted Join Authentication ===

			// All three fields are mandatory. LoginProtocol is the same Int field that
			// ServerLoginInfo carries.
			PayloadRegistry.Register(PayloadId.JoinTicket,
				(w, d) =>
				{
					w.String(d.Ticket);
					w.String(d.HostKey);
					w.Int(d.LoginProtocol);
				},
				r =>
				{
					var t = new JoinTicketData
					{
						Ticket = r.String(),
						HostKey = r.String(),
					};
					t.LoginProtocol = r.Int();
					return t;
				});

			PayloadRegistry.Register(PayloadId.PlayerAccount,
				(w, d) =>
				{
					w.Int(d.AccountId);
					w.String(d.UserName);
				},
				r => new PlayerAccountData
				{
					AccountId = r.Int(),
					UserName = r.String(),
				});

			// ReasonCode travels as one byte after the free-text Reason and is cast straight back
			// to JoinRefusal.
			PayloadRegistry.Register(PayloadId.JoinResult,
				(w, d) =>
				{
					w.Bool(d.Accepted);
					w.String(d.UserName);
					w.String(d.Reason);
					w.Byte((byte)d.ReasonCode);
				},
				r =>
				{
					var d = new JoinResultData
					{
						Accepted = r.Bool(),
						UserName = r.String(),
						Reason = r.String(),
					};
					d.ReasonCode = (JoinRefusal)r.Byte();
					return d;
				});

			PayloadRegistry.Register(PayloadId.ServerLoginInfo,
				(w, d) =>
				{
					w.Bool(d.LoginRequired);
					w.Int(d.LoginProtocol);
				},
				r =>
				{
					// Both fields are read in sequence: LoginRequired first, then the
					// LoginProtocol number.
					var info = new ServerLoginInfoData { LoginRequired = r.Bool() };
					info.LoginProtocol = r.Int();
					return info;
				});

			PayloadRegistry.Register(PayloadId.ServerClock,
				(w, d) =>
				{
					w.Long(d.UnixMs);
					w.Int(d.UtcOffsetMinutes);
				},
				r =>
				{
					var d = new ServerClockData
					{
						UnixMs = r.Long(),
						UtcOffsetMinutes = r.Int(),
					};
					// A zero or negative UnixMs yields null, so only a positive instant is
					// accepted. UtcOffsetMinutes is not checked.
					return d.UnixMs > 0 ? d : null;
				});

			PayloadRegistry.Register(PayloadId.StationVisit,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Int(d.StationIndex);
					w.Byte((byte)d.Kind);
					w.Long(d.UnixMs);
					// A null StationName is sent as empty. The name is the only optional field in
					// this record.
					w.String(d.StationName ?? string.Empty);
				},
				r =>
				{
					var d = new StationVisitData
					{
						TrainId = r.Int(),
						StationIndex = r.Int(),
						Kind = (StationVisitKind)r.Byte(),
						UnixMs = r.Long(),
					};

					// The name trails, so a record without it still decodes.
					if (r.HasMore) d.StationName = r.String() ?? string.Empty;

					// Validation runs after the name is read. Kind must lie between Arrived and
					// Reset inclusive, UnixMs must be positive, and StationIndex must not be
					// negative. A visit with StationIndex -1 or a zero time returns null.
					if (d.Kind < StationVisitKind.Arrived
						|| d.Kind > StationVisitKind.Reset
						|| d.UnixMs <= 0L || d.StationIndex < 0) return null;
					return d;
				});

			PayloadRegistry.Register(PayloadId.FalseAspectSeen,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.Int(d.SectionIndex);
					w.UInt(d.Seed);
					w.Byte((byte)d.Kind);
					w.Int(d.TrueNumber);
					var number = d.FalseNumbers ?? new int[0];
					// The count travels as one byte, so at most 255 numbers are sent.
					int count = Math.Min(number.Length, 255);
					// count is at most 255, so the byte cast cannot wrap. With 300 numbers, only
					// the first 255 are sent.
					w.Byte((byte)count);
					for (var i = 0; i < count; i++) w.Int(number[i]);
					w.Byte(d.Spells);
					w.Int(d.FalseMs);
					w.Float(d.DistanceM);
					w.Float(d.SpeedMs);
				},
				r =>
				{
					var d = new FalseAspectSeenData
					{
						TrainId = r.Int(),
						SectionIndex = r.Int(),
						Seed = r.UInt(),
						Kind = (FalseAspectSeenKind)r.Byte(),
						TrueNumber = r.Int(),
						FalseNumbers = new int[r.Byte()],
					};
					// The array was sized from the one-byte count, so this loop reads at most 255
					// Ints.
					for (var i = 0; i < d.FalseNumbers.Length; i++) d.FalseNumbers[i] = r.Int();
					d.Spells = r.Byte();
					d.FalseMs = r.Int();
					d.DistanceM = r.Float();
					d.SpeedMs = r.Float();
					// The record is rejected when Seed is 0, when SectionIndex is negative, or
					// when Kind is neither Shown nor Ended. These checks run only after every
					// field has been consumed.
					if (d.Seed == 0u || d.SectionIndex < 0
						|| (d.Kind != FalseAspectSeenKind.Shown && d.Kind != FalseAspectSeenKind.Ended)) return null;
					return d;
				});

			PayloadRegistry.Register(PayloadId.DispatcherAiSettings,
				(w, d) =>
				{
					w.Int(d.UnknownSignalSeconds);
					w.String(d.By);
					w.Long(d.UnixMs);
					w.Int(d.DefaultDwellSeconds);
					w.String(d.DefaultDwellBy);
					w.Long(d.DefaultDwellUnixMs);
				},
				r =>
				{
					var d = new DispatcherAiSettingsData
					{
						UnknownSignalSeconds = r.Int(),
						By = r.String(),
						UnixMs = r.Long(),
					};
					d.DefaultDwellSeconds = r.Int();
					d.DefaultDwellBy = r.String();
					d.DefaultDwellUnixMs = r.Long();
					// The record is kept if at least one of the two second values is positive. (0,
					// 30) and (45, 0) decode; (0, 0) and (-1, 0) return null.
					if (d.UnknownSignalSeconds <= 0 && d.DefaultDwellSeconds <= 0) return null;
					return d;
				});

			// Each connection is split over three counted groups written one after another: the
			// geometry, the protections, then the speed zone. Every group's count is
			// entries.Count, and a null entry is written as a default TrackConnectionData in each
			// group, so the groups stay aligned by index.
			PayloadRegistry.Register(PayloadId.TrackConnections,
				(w, d) =>
				{
					w.String(d.RouteFile);
					w.String(d.Fingerprint);
					w.String(d.SetBy);
					w.Long(d.SetUnixMs);
					var entries = d.Connections ?? new List<TrackConnectionData>();
					w.Int(entries.Count);
					foreach (var entry in entries)
					{
						var c = entry ?? new TrackConnectionData();
						w.String(c.Id);
						w.String(c.Name);
						w.Byte((byte)c.Kind);
						w.Int(c.FromRail);
						w.Int(c.ToRail);
						w.Double(c.LeavePosition);
						w.Double(c.JoinPosition);
						w.Bool(c.Increasing);
						w.Int(c.ViaRail);
					}

					// The protections, as their own counted group after the list.
					w.Int(entries.Count);
					foreach (var entry in entries)
					{
						var c = entry ?? new TrackConnectionData();
						w.Double(c.ApproachMetres);
						w.Double(c.ClearanceMetres);
						w.Bool(c.ExtendedRed);
					}

					// And once more, after those: the speed each train is held to while it
					// is on the connection.
					w.Int(entries.Count);
					foreach (var entry in entries)
					{
						var c = entry ?? new TrackConnectionData();
						w.String(c.SpeedZoneId);
						w.Double(c.SpeedZoneKph);
						w.Double(c.SpeedZoneStart);
						w.Double(c.SpeedZoneEnd);
						w.Bool(c.SpeedZoneEnabled);
					}
				},
				r =>
				{
					var d = new TrackConnectionsData
					{
						RouteFile = r.String() ?? string.Empty,
						Fingerprint = r.String() ?? string.Empty,
						SetBy = r.String() ?? string.Empty,
						SetUnixMs = r.Long(),
					};
					int count = r.Int();
					// A negative count, or more than 1024 connections, returns null.
					if (count < 0 || count > 1024) return null;
					for (int i = 0; i < count; i++)
					{
						d.Connections.Add(new TrackConnectionData
						{
							Id = r.String() ?? string.Empty,
							Name = r.String() ?? string.Empty,
							Kind = (TrackConnectionKind)r.Byte(),
							FromRail = r.Int(),
							ToRail = r.Int(),
							LeavePosition = r.Double(),
							JoinPosition = r.Double(),
							Increasing = r.Bool(),
							ViaRail = r.Int(),
						});
					}

					int protections = r.Int();
					// A count that disagrees with the list it reports is a corrupt record,
					// not a shorter one.
					if (protections != 0 && protections != count) return null;
					for (int i = 0; i < protections; i++)
					{
						d.Connections[i].ApproachMetres = r.Double();
						d.Connections[i].ClearanceMetres = r.Double();
						d.Connections[i].ExtendedRed = r.Bool();
					}

					// The speed zones have their own count; zones without protections
					// are the same corrupt record.
					int zones = r.Int();
					if (zones != 0 && zones != count) return null;
					// Zones also require the protection group to be full. With count 5,
					// protections 0 and zones 5 return null, while protections 5 and zones 0
					// decode with default zones.
					if (zones != 0 && protections != count) return null;
					for (int i = 0; i < zones; i++)
					{
						d.Connections[i].SpeedZoneId = r.String() ?? string.Empty;
						d.Connections[i].SpeedZoneKph = r.Double();
						d.Connections[i].SpeedZoneStart = r.Double();
						d.Connections[i].SpeedZoneEnd = r.Double();
						d.Connections[i].SpeedZoneEnabled = r.Bool();
					}

					return d;
				});

			// Reservations go out with their protection signals. A second counted group then adds
			// each reservation's override fields in the same order, followed by a separate list of
			// ended overrides.
			PayloadRegistry.Register(PayloadId.CrossoverProtection,
				(w, d) =>
				{
					w.Int(d.Serial);
					var reservations = d.Reservations ?? new List<CrossoverReservationData>();
					w.Int(reservations.Count);
					foreach (var entry in reservations)
					{
						var rec = entry ?? new CrossoverReservationData();
						w.String(rec.Id);
						w.Byte((byte)rec.Kind);
						w.Int(rec.TrainId);
						w.String(rec.TrainName);
						w.String(rec.ConnectionId);
						w.String(rec.Name);
						w.Double(rec.AreaRear);
						w.Double(rec.AreaFront);
						w.Double(rec.Fouling);
						w.Double(rec.ReleasePosition);
						w.Bool(rec.RunsDown);
						w.Byte((byte)rec.State);
						w.String(rec.Reason);
						w.Byte((byte)rec.Basis);
						w.Int(rec.OtherTrainId);
						w.String(rec.OtherTrainName);
						w.Byte((byte)rec.Answer);
						w.String(rec.AnswerBy);
						w.Long(rec.RequestedUnixMs);
						w.Long(rec.GrantedUnixMs);
						w.Long(rec.ConfirmedUnixMs);
						w.Bool(rec.HostLost);
						// Protection signals sit inside each reservation record, before the next
						// reservation begins.
						WriteProtectionSignals(w, rec.Signals);
					}

					// Appended together after every reservation: the overrides.
					w.Int(reservations.Count);
					foreach (var entry in reservations)
					{
						var rec = entry ?? new CrossoverReservationData();
						w.Bool(rec.Override);
						w.String(rec.OverrideBy);
						w.String(rec.OverrideNote);
						w.Long(rec.OverrideAutoCancelUnixMs);
						w.Byte((byte)rec.OverrideAfterCleared);
						w.Bool(rec.OverrideNotify);
						w.Int(rec.OverridePlayerId);
						w.String(rec.OverridePlayerName);
						w.Long(rec.OverrideBegunUnixMs);
						w.Long(rec.OverrideCrossingUnixMs);
					}

					var ended = d.Ended ?? new List<CrossoverOverrideEndedData>();
					w.Int(ended.Count);
					foreach (var entry in ended)
					{
						var rec = entry ?? new CrossoverOverrideEndedData();
						w.String(rec.ReservationId);
						w.Int(rec.TrainId);
						w.String(rec.TrainName);
						w.String(rec.ConnectionId);
						w.String(rec.Name);
						w.String(rec.By);
						w.Byte((byte)rec.Outcome);
						w.String(rec.EndedBy);
						w.Long(rec.GrantedUnixMs);
						w.Long(rec.CrossingUnixMs);
						w.Long(rec.EndedUnixMs);
						w.String(rec.Signals);
						w.Bool(rec.Notify);
						w.Byte((byte)rec.AfterCleared);
						w.String(rec.PlayerName);
					}
				},
				r =>
				{
					var d = new CrossoverProtectionData { Serial = r.Int() };
					int count = r.Int();
					if (count < 0 || count > 1024) return null;
					for (var i = 0; i < count; i++)
					{
						var entry = new CrossoverReservationData
						{
							Id = r.String() ?? string.Empty,
							Kind = (CrossoverReservationKind)r.Byte(),
							TrainId = r.Int(),
							TrainName = r.String() ?? string.Empty,
							ConnectionId = r.String() ?? string.Empty,
							Name = r.String() ?? string.Empty,
							AreaRear = r.Double(),
							AreaFront = r.Double(),
							Fouling = r.Double(),
							ReleasePosition = r.Double(),
							RunsDown = r.Bool(),
							State = (CrossoverReservationState)r.Byte(),
							Reason = r.String() ?? string.Empty,
							Basis = (CrossoverPriorityBasis)r.Byte(),
							OtherTrainId = r.Int(),
							OtherTrainName = r.String() ?? string.Empty,
							Answer = (CrossoverDispatcherAnswer)r.Byte(),
							AnswerBy = r.String() ?? string.Empty,
							RequestedUnixMs = r.Long(),
							GrantedUnixMs = r.Long(),
							ConfirmedUnixMs = r.Long(),
							HostLost = r.Bool(),
						};
						// A protection-signal list that fails to read rejects the whole protection
						// record.
						if (!ReadProtectionSignals(r, out entry.Signals)) return null;
						d.Reservations.Add(entry);
					}

					// Never half-read: a list must either carry one override record per
					// reservation or carry none.
					int overrides = r.Int();
					if (overrides != 0 && overrides != count) return null;
					for (var i = 0; i < overrides; i++)
					{
						// Overrides are matched to reservations by position: the i-th override
						// fills Reservations[i].
						var rec = d.Reservations[i];
						rec.Override = r.Bool();
						rec.OverrideBy = r.String() ?? string.Empty;
						rec.OverrideNote = r.String() ?? string.Empty;
						rec.OverrideAutoCancelUnixMs = r.Long();
						rec.OverrideAfterCleared = (CrossoverOverrideAfter)r.Byte();
						rec.OverrideNotify = r.Bool();
						rec.OverridePlayerId = r.Int();
						rec.OverridePlayerName = r.String() ?? string.Empty;
						rec.OverrideBegunUnixMs = r.Long();
						rec.OverrideCrossingUnixMs = r.Long();
					}

					int endedCount = r.Int();
					// The ended list has its own count, bounded to 0..1024, which does not depend
					// on the reservation count.
					if (endedCount < 0 || endedCount > 1024) return null;
					for (var i = 0; i < endedCount; i++)
					{
						var entry = new CrossoverOverrideEndedData
						{
							ReservationId = r.String() ?? string.Empty,
							TrainId = r.Int(),
							TrainName = r.String() ?? string.Empty,
							ConnectionId = r.String() ?? string.Empty,
							Name = r.String() ?? string.Empty,
							By = r.String() ?? string.Empty,
							Outcome = (CrossoverOverrideOutcome)r.Byte(),
							EndedBy = r.String() ?? string.Empty,
							GrantedUnixMs = r.Long(),
							CrossingUnixMs = r.Long(),
							EndedUnixMs = r.Long(),
							Signals = r.String() ?? string.Empty,
							Notify = r.Bool(),
							AfterCleared = (CrossoverOverrideAfter)r.Byte(),
							PlayerName = r.String() ?? string.Empty,
						};
						d.Ended.Add(entry);
					}
					return d;
				});

			PayloadRegistry.Register(PayloadId.CrossoverReservationRequest,
				(w, d) =>
				{
					w.Byte((byte)d.Action);
					w.Int(d.TrainId);
					w.String(d.ReservationId);
					w.Byte((byte)d.Kind);
					w.String(d.ConnectionId);
					w.String(d.Name);
					w.Double(d.AreaRear);
					w.Double(d.AreaFront);
					w.Double(d.Fouling);
					w.Double(d.ReleasePosition);
					w.Bool(d.RunsDown);
					// Signals sit between RunsDown and By, so the reader must call
					// ReadProtectionSignals at exactly this point.
					WriteProtectionSignals(w, d.Signals);
					w.String(d.By);
					w.String(d.Detail);
				},
				r =>
				{
					var d = new CrossoverReservationRequestData
					{
						Action = (CrossoverReservationAction)r.Byte(),
						TrainId = r.Int(),
						ReservationId = r.String() ?? string.Empty,
						Kind = (CrossoverReservationKind)r.Byte(),
						ConnectionId = r.String() ?? string.Empty,
						Name = r.String() ?? string.Empty,
						AreaRear = r.Double(),
						AreaFront = r.Double(),
						Fouling = r.Double(),
						ReleasePosition = r.Double(),
						RunsDown = r.Bool(),
					};
					if (!ReadProtectionSignals(r, out d.Signals)) return null;
					d.By = r.String() ?? string.Empty;
					d.Detail = r.String() ?? string.Empty;
					// An unknown action is refused, never guessed at.
					if (d.Action == CrossoverReservationAction.None
						|| !Enum.IsDefined(typeof(CrossoverReservationAction), d.Action)) return null;
					return d;
				});

			// Resolved is a counted list of block, from, to and pattern. The four position doubles
			// before it fall back to NaN when the stream has ended.
			PayloadRegistry.Register(PayloadId.SpecialInstructionFired,
				(w, d) =>
				{
					w.Int(d.TrainId);
					w.String(d.InstructionId);
					w.String(d.InstructionKey);
					w.String(d.InstanceKey);
					w.Int(d.Block);
					w.Bool(d.Exit);
					w.Double(d.TriggerPosition);
					w.Double(d.PlaceFrom);
					w.Double(d.PlaceTo);
					w.Double(d.FrontPosition);
					var resolved = d.Resolved ?? new List<SpecialResolvedData>();
					w.Int(resolved.Count);
					foreach (var entry in resolved)
					{
						var c = entry ?? new SpecialResolvedData();
						w.Int(c.Block);
						w.Double(c.From);
						w.Double(c.To);
						w.String(c.Pattern);
					}
					w.String(d.Detail);
				},
				r =>
				{
					var d = new SpecialInstructionFiredData
					{
						TrainId = r.Int(),
						InstructionId = r.String() ?? string.Empty,
						InstructionKey = r.String() ?? string.Empty,
						InstanceKey = r.String() ?? string.Empty,
						Block = r.Int(),
						Exit = r.Bool(),
						TriggerPosition = r.HasMore ? r.Double() : double.NaN,
						PlaceFrom = r.HasMore ? r.Double() : double.NaN,
						PlaceTo = r.HasMore ? r.Double() : double.NaN,
						FrontPosition = r.HasMore ? r.Double() : double.NaN,
					};
					int count = r.Int();
					// A resolved count outside 0..1024 returns null.
					if (count < 0 || count > 1024) return null;
					for (var i = 0; i < count; i++)
					{
						d.Resolved.Add(new SpecialResolvedData
						{
							Block = r.Int(),
							From = r.Double(),
							To = r.Double(),
							Pattern = r.String() ?? string.Empty,
						});
					}
					d.Detail = r.String() ?? string.Empty;
					return d;
				});

			PayloadRegistry.Register(PayloadId.ConsistChange,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.Int(d.Sequence);
					w.Int(d.TrainId);
					w.Int(d.OtherId);
					w.Bool(d.OtherAhead);
					// Remaining and Other are nested TrainData records turned into byte blobs by
					// NestedTrainData. The reader hands each blob back to NestedTrainData to
					// rebuild it.
					w.Bytes(NestedTrainData(d.Remaining));
					w.Bytes(NestedTrainData(d.Other));
					w.Double(d.SpeedAtSeparation);
					w.String(d.UserName);
					w.Long(d.UnixMs);
					w.String(d.Refusal);
					w.Byte((byte)d.Authorization);
					w.String(d.AuthorizedBy);
					w.Long(d.AuthorizedUnixMs);
					w.String(d.AuthorizationReason);
					w.Bool(d.SeparationOpen);
					w.String(d.RemoteBy);
					w.Int(d.RemoteRequestId);
					w.Bool(d.RemoteEmergencyBoth);
					w.Bool(d.RemoteNotify);
					w.Bool(d.Hosted);
					w.Int(d.InstructionSerial);
					w.Int(d.RecoupleSerial);
					w.Int(d.CouplerFailureSerial);
					w.Bool(d.CouplerPipeCharged);
					w.Double(d.CouplerPipeAheadKpa);
					w.Double(d.CouplerPipeBehindKpa);
					w.String(d.OtherFolder);
				},
				r =>
				{
					var d = new ConsistChangeData
					{
						Kind = (ConsistChangeKind)r.Byte(),
						Sequence = r.Int(),
						TrainId = r.Int(),
						OtherId = r.Int(),
						OtherAhead = r.Bool(),
						Remaining = NestedTrainData(r.Bytes()),
						Other = NestedTrainData(r.Bytes()),
						SpeedAtSeparation = r.Double(),
						UserName = r.String() ?? string.Empty,
						UnixMs = r.Long(),
						Refusal = r.String() ?? string.Empty,
					};
					d.Authorization = (UncouplingAuthorization)r.Byte();
					// An authorization byte that is not a defined UncouplingAuthorization becomes
					// NotEvaluated rather than rejecting the change.
					if (!Enum.IsDefined(typeof(UncouplingAuthorization), d.Authorization))
						d.Authorization = UncouplingAuthorization.NotEvaluated;
					d.AuthorizedBy = r.String() ?? string.Empty;
					d.AuthorizedUnixMs = r.Long();
					d.AuthorizationReason = r.String() ?? string.Empty;
					if (r.HasMore) d.SeparationOpen = r.Bool();
					if (r.HasMore) d.RemoteBy = r.String() ?? string.Empty;
					if (r.HasMore) d.RemoteRequestId = r.Int();
					if (r.HasMore) d.RemoteEmergencyBoth = r.Bool();
					if (r.HasMore) d.RemoteNotify = r.Bool();
					d.Hosted = r.Bool();
					d.InstructionSerial = r.Int();
					d.RecoupleSerial = r.Int();
					d.CouplerFailureSerial = r.Int();
					d.CouplerPipeCharged = r.Bool();
					d.CouplerPipeAheadKpa = r.HasMore ? r.Double() : double.NaN;
					d.CouplerPipeBehindKpa = r.HasMore ? r.Double() : double.NaN;
					d.OtherFolder = r.String() ?? string.Empty;
					// The change is rejected only for Kind None or an undefined Kind. That check
					// runs after every field has been read.
					if (d.Kind == ConsistChangeKind.None || !Enum.IsDefined(typeof(ConsistChangeKind), d.Kind)) return null;
					return d;
				});

			PayloadRegistry.Register(PayloadId.UncouplingAuthority,
				(w, data) =>
				{
					w.Bool(data.Restricted);
					w.String(data.RestrictedBy);
					w.Long(data.RestrictedUnixMs);
					w.Byte((byte)data.RestrictedByRole);
					w.Long(data.SessionUnixMs);
					var snapshot = data.Trains ?? new List<UncouplingTrainAuthorityData>();
					// The writer sends at most 1024 train records. With 1500 in the list, the
					// first 1024 go out and the count says 1024, inside the reader's bound.
					int count = Math.Min(snapshot.Count, 1024);
					w.Int(count);
					for (int i = 0; i < count; i++)
					{
						var record = snapshot[i] ?? new UncouplingTrainAuthorityData();
						w.String(record.UserName);
						w.Int(record.TrainId);
						w.Bool(record.AllowUncouple);
						w.String(record.AllowBy);
						w.Long(record.AllowUnixMs);
						w.Bool(record.FeatureEnabled);
						w.String(record.FeatureBy);
						w.Long(record.FeatureUnixMs);
					}
				},
				r =>
				{
					// Restricted uses `!r.HasMore || r.Bool()`, so an empty payload decodes as
					// restricted and only a false on the wire lifts it. FeatureEnabled for each
					// train uses the same true-by-default form.
					var data = new UncouplingAuthorityData
					{
						Restricted = !r.HasMore || r.Bool(),
						RestrictedBy = r.String() ?? string.Empty,
						RestrictedUnixMs = r.Long(),
						RestrictedByRole = (UncouplingAuthorityRole)r.Byte(),
					};
					data.SessionUnixMs = r.Long();
					int count = r.Int();
					if (count < 0 || count > 1024) return null;
					for (int i = 0; i < count; i++)
					{
						data.Trains.Add(new UncouplingTrainAuthorityData
						{
							UserName = r.String() ?? string.Empty,
							TrainId = r.Int(),
							AllowUncouple = r.Bool(),
							AllowBy = r.String() ?? string.Empty,
							AllowUnixMs = r.Long(),
							FeatureEnabled = !r.HasMore || r.Bool(),
							FeatureBy = r.String() ?? string.Empty,
							FeatureUnixMs = r.Long(),
						});
					}
					return data;
				});

			PayloadRegistry.Register(PayloadId.TakeoverProbe,
				(w, d) =>
				{
					w.Int(d.ProbeId);
					w.Int(d.TrainId);
					w.Byte((byte)d.Mode);
					w.Int(d.RailIndex);
					w.Bool(d.RunsDown);
					w.Bool(d.Answered);
					w.Bool(d.Ok);
					// Reasons pass through TakeoverRules.Bounded and Facts through
					// TakeoverRules.Clip before writing. The reader accepts at most 16 reasons.
					var reasons = TakeoverRules.Bounded(d.Reasons);
					w.Int(reasons.Count);
					foreach (var reason in reasons) w.String(reason);
					w.String(TakeoverRules.Clip(d.Facts));
					w.Double(d.TrackPosition);
					w.Double(d.Speed);
					w.Bool(d.Initializing);
				},
				r =>
				{
					var d = new TakeoverProbeData
					{
						ProbeId = r.Int(),
						TrainId = r.Int(),
						Mode = (TakeoverMode)r.Byte(),
						RailIndex = r.Int(),
						RunsDown = r.Bool(),
						Answered = r.Bool(),
						Ok = r.Bool(),
					};
					int count = r.Int();
					if (count < 0 || count > 16) return null;
					for (int i = 0; i < count; i++) d.Reasons.Add(r.String() ?? string.Empty);
					d.Facts = r.String() ?? string.Empty;
					if (r.HasMore) d.TrackPosition = r.Double();
					d.Speed = r.Double();
					d.Initializing = r.Bool();
					// The probe is accepted only when TakeoverRules.IsController approves the
					// decoded Mode; otherwise the reader returns null.
					if (!TakeoverRules.IsController(d.Mode)) return null;
					return d;
				});

			// Each grouping and each train record is written into its own PayloadWriter and sent
			// as one byte blob. The reader opens a fresh PayloadReader for each blob, so HasMore
			// inside a record refers to that record's end, and a short record never pulls bytes
			// from the next one.
			PayloadRegistry.Register(PayloadId.ConsistControls,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					var groupings = d.Groupings ?? new List<CarGroupingEntry>();
					// Both lists are capped at 1024 by the writer, matching the reader's upper
					// bound.
					int groupingCount = Math.Min(groupings.Count, 1024);
					w.Int(groupingCount);
					for (int i = 0; i < groupingCount; i++)
					{
						var entry = groupings[i] ?? new CarGroupingEntry();
						var record = new PayloadWriter();
						record.String(entry.TrainModel);
						record.Int(entry.PiecesPerCar);
						record.String(entry.By);
						record.Long(entry.UnixMs);
						w.Bytes(record.ToArray());
					}

					var trains = d.Trains ?? new List<ConsistControlRecord>();
					int count = Math.Min(trains.Count, 1024);
					w.Int(count);
					for (int i = 0; i < count; i++)
					{
						var record_data = trains[i] ?? new ConsistControlRecord();
						var record = new PayloadWriter();
						record.Int(record_data.TrainId);
						WriteValve(record, record_data.Front);
						WriteValve(record, record_data.Rear);
						record.Byte((byte)record_data.Permission);
						record.String(record_data.PermissionBy);
						record.Long(record_data.PermissionUnixMs);
						record.Int(record_data.SplitFrontCar);
						record.Int(record_data.SplitRearCar);
						record.String(record_data.SplitBy);
						record.Long(record_data.SplitUnixMs);
						record.Int(record_data.ConsistSequence);
						WriteCarNumbers(record, record_data.CarNumbers);
						// Car numbers are written twice, the plain list and then the scoped form
						// built from the same CarNumbers. The reader layers the scoped form onto
						// the plain one only if the record still has bytes.
						WriteScopedCarNumbers(record, record_data.CarNumbers);
						w.Bytes(record.ToArray());
					}
				},
				r =>
				{
					var d = new ConsistControlsData { SessionUnixMs = r.Long() };
					int groupingCount = r.Int();
					if (groupingCount < 0 || groupingCount > 1024) return null;
					for (int i = 0; i < groupingCount; i++)
					{
						var record = new PayloadReader(r.Bytes());
						var entry = new CarGroupingEntry
						{
							TrainModel = record.String() ?? string.Empty,
							PiecesPerCar = record.Int(),
							By = record.String() ?? string.Empty,
							UnixMs = record.Long(),
						};
						// Groupings are filtered rather than rejected. An entry is kept only if it
						// has a non-empty TrainModel and PiecesPerCar in 2..16, so a grouping with
						// PiecesPerCar 1 or 17 is dropped.
						if (entry.TrainModel.Length > 0 && entry.PiecesPerCar > 1
							&& entry.PiecesPerCar <= 16) d.Groupings.Add(entry);
					}
					int count = r.Int();
					if (count < 0 || count > 1024) return null;
					for (int i = 0; i < count; i++)
					{
						var record = new PayloadReader(r.Bytes());
						var value = new ConsistControlRecord
						{
							TrainId = record.HasMore ? record.Int() : -1,
						};
						value.Front = ReadValve(record, rear: false);
						value.Rear = ReadValve(record, rear: true);
						value.Permission = (CouplingPermission)record.Byte();
						if (!Enum.IsDefined(typeof(CouplingPermission), value.Permission))
							value.Permission = CouplingPermission.DispatcherOnly;
						value.PermissionBy = record.String() ?? string.Empty;
						value.PermissionUnixMs = record.Long();
						value.SplitFrontCar = record.HasMore ? record.Int() : -1;
						value.SplitRearCar = record.HasMore ? record.Int() : -1;
						value.SplitBy = record.String() ?? string.Empty;
						value.SplitUnixMs = record.Long();
						value.ConsistSequence = record.Int();
						value.CarNumbers = ReadCarNumbers(record);
						if (record.HasMore) value.CarNumbers = ReadScopedCarNumbers(record, value.CarNumbers);
						// A record with a negative TrainId is left out of Trains. That includes a
						// record too short to carry TrainId, which reads as -1.
						if (value.TrainId >= 0) d.Trains.Add(value);
					}
					return d;
				});

			PayloadRegistry.Register(PayloadId.ConsistControlCommand,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.Int(d.RequestId);
					w.Int(d.TrainId);
					w.Int(d.OtherId);
					w.Byte((byte)d.End);
					w.Byte(d.Value);
					w.Int(d.FrontCar);
					w.Int(d.RearCar);
					w.Int(d.ConsistSequence);
					w.Bool(d.EmergencyBoth);
					w.Bool(d.Notify);
					w.String(d.TrainModel);
					w.Int(d.PiecesPerCar);
					// CarNumbers goes out twice: the plain list here, and the scoped form as the
					// very last field, so a reader can stop before the scoped form.
					WriteCarNumbers(w, d.CarNumbers);
					w.String(d.By);
					w.Long(d.UnixMs);
					w.Byte((byte)d.ResultOf);
					w.Bool(d.Done);
					w.String(d.Refusal);
					w.String(d.Note);
					WriteScopedCarNumbers(w, d.CarNumbers);
				},
				r =>
				{
					var d = new ConsistControlCommandData
					{
						Kind = (ConsistControlKind)r.Byte(),
						RequestId = r.Int(),
						TrainId = r.HasMore ? r.Int() : -1,
						OtherId = r.HasMore ? r.Int() : -1,
						End = (ConsistEnd)r.Byte(),
						Value = r.Byte(),
						FrontCar = r.HasMore ? r.Int() : -1,
						RearCar = r.HasMore ? r.Int() : -1,
						ConsistSequence = r.Int(),
						EmergencyBoth = r.Bool(),
						Notify = r.Bool(),
						TrainModel = r.String() ?? string.Empty,
						PiecesPerCar = r.Int(),
						CarNumbers = ReadCarNumbers(r),
						By = r.String() ?? string.Empty,
						UnixMs = r.Long(),
						ResultOf = (ConsistControlKind)r.Byte(),
						Done = r.Bool(),
						Refusal = r.String() ?? string.Empty,
						Note = r.String() ?? string.Empty,
					};
					if (r.HasMore) d.CarNumbers = ReadScopedCarNumbers(r, d.CarNumbers);
					// Kind None, an undefined Kind, or an undefined End each reject the command.
					if (d.Kind == ConsistControlKind.None || !Enum.IsDefined(typeof(ConsistControlKind), d.Kind)) return null;
					if (!Enum.IsDefined(typeof(ConsistEnd), d.End)) return null;
					return d;
				});

			// Up to 256 instructions are sent, each as a blob from UncoupleRecord, and a null
			// entry is written as a default instruction. On read, a blob that UncoupleRecord turns
			// into null is skipped, while a count outside 0..256 rejects the whole list.
			PayloadRegistry.Register(PayloadId.UncoupleInstructions,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					var records = d.Instructions ?? new List<UncoupleInstructionData>();
					int count = Math.Min(records.Count, 256);
					w.Int(count);
					for (int i = 0; i < count; i++)
						w.Bytes(UncoupleRecord(records[i] ?? new UncoupleInstructionData()));
				},
				r =>
				{
					var d = new UncoupleInstructionsData { SessionUnixMs = r.Long() };
					int count = r.Int();
					if (count < 0 || count > 256) return null;
					for (int i = 0; i < count; i++)
					{
						var instruction = UncoupleRecord(r.Bytes());
						if (instruction != null) d.Instructions.Add(instruction);
					}
					return d;
				});

			// Same shape as UncoupleInstructions: a cap of 256, each record built by
			// RecoupleRecord, and null decoded records skipped.
			PayloadRegistry.Register(PayloadId.RecoupleBook,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					var records = d.Recouples ?? new List<RecoupleData>();
					int count = Math.Min(records.Count, 256);
					w.Int(count);
					for (int i = 0; i < count; i++)
						w.Bytes(RecoupleRecord(records[i] ?? new RecoupleData()));
				},
				r =>
				{
					var d = new RecoupleBookData { SessionUnixMs = r.Long() };
					int count = r.Int();
					if (count < 0 || count > 256) return null;
					for (int i = 0; i < count; i++)
					{
						var recouple = RecoupleRecord(r.Bytes());
						if (recouple != null) d.Recouples.Add(recouple);
					}
					return d;
				});

			// Same shape again, with ConsistOperationRecord and the same 256 cap on both ends.
			PayloadRegistry.Register(PayloadId.ConsistOperations,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					var records = d.Operations ?? new List<ConsistOperationData>();
					int count = Math.Min(records.Count, 256);
					w.Int(count);
					for (int i = 0; i < count; i++)
						w.Bytes(ConsistOperationRecord(records[i] ?? new ConsistOperationData()));
				},
				r =>
				{
					var d = new ConsistOperationsData { SessionUnixMs = r.Long() };
					int count = r.Int();
					if (count < 0 || count > 256) return null;
					for (int i = 0; i < count; i++)
					{
						var operation = ConsistOperationRecord(r.Bytes());
						if (operation != null) d.Operations.Add(operation);
					}
					return d;
				});

			// The book holds one settings blob, up to 512 joint records and up to 32 separation
			// records. Each record is its own nested blob.
			PayloadRegistry.Register(PayloadId.CouplerBook,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					w.Bytes(CouplerSettingsRecord(d.Settings ?? new CouplerSettingsData()));
					var joints = d.Joints ?? new List<CouplerJointData>();
					int jointCount = Math.Min(joints.Count, 512);
					w.Int(jointCount);
					for (int i = 0; i < jointCount; i++)
					{
						var joint = joints[i] ?? new CouplerJointData();
						var record = new PayloadWriter();
						record.Int(joint.Serial);
						record.Int(joint.TrainId);
						record.Int(joint.FrontKey);
						record.Int(joint.RearKey);
						record.String(joint.FrontCar);
						record.String(joint.RearCar);
						record.Byte((byte)joint.Event);
						record.String(joint.CoupledBy);
						record.Long(joint.CoupledUnixMs);
						record.Int(joint.RecoupleSerial);
						record.Bool(joint.ValvesOpen);
						record.Byte((byte)joint.State);
						record.String(joint.VerifiedBy);
						record.Byte((byte)joint.VerifiedSource);
						record.Long(joint.VerifiedUnixMs);
						record.Bool(joint.Watched);
						w.Bytes(record.ToArray());
					}
					var separations = d.Separations ?? new List<CouplerSeparationData>();
					int count = Math.Min(separations.Count, 32);
					w.Int(count);
					for (int i = 0; i < count; i++)
					{
						var separation = separations[i] ?? new CouplerSeparationData();
						var record = new PayloadWriter();
						record.Int(separation.Serial);
						record.Int(separation.JointSerial);
						record.Int(separation.TrainId);
						record.Int(separation.SeparatedId);
						record.Int(separation.FrontKey);
						record.Int(separation.RearKey);
						record.String(separation.FrontCar);
						record.String(separation.RearCar);
						record.Long(separation.UnixMs);
						record.Bool(separation.PressureLoss);
						record.Long(separation.ResolvedUnixMs);
						record.String(separation.Resolution);
						w.Bytes(record.ToArray());
					}
				},
				r =>
				{
					var d = new CouplerBookData { SessionUnixMs = r.Long() };
					// Settings that decode to null are replaced by a default CouplerSettingsData,
					// so Settings is never null after decoding.
					d.Settings = CouplerSettingsRecord(r.Bytes()) ?? new CouplerSettingsData();
					int count = r.Int();
					if (count < 0 || count > 512) return null;
					for (int i = 0; i < count; i++)
					{
						var record = new PayloadReader(r.Bytes());
						var joint = new CouplerJointData
						{
							Serial = record.Int(),
							TrainId = record.HasMore ? record.Int() : -1,
							FrontKey = record.HasMore ? record.Int() : -1,
							RearKey = record.HasMore ? record.Int() : -1,
							FrontCar = record.String() ?? string.Empty,
							RearCar = record.String() ?? string.Empty,
							Event = (CouplingEventKind)record.Byte(),
							CoupledBy = record.String() ?? string.Empty,
							CoupledUnixMs = record.Long(),
							RecoupleSerial = record.Int(),
							ValvesOpen = record.Bool(),
							State = (CouplerJointState)record.Byte(),
						};
						// An undefined joint state becomes Unverified rather than rejecting the
						// joint.
						if (!Enum.IsDefined(typeof(CouplerJointState), joint.State))
							joint.State = CouplerJointState.Unverified;
						joint.VerifiedBy = record.String() ?? string.Empty;
						joint.VerifiedSource = (TugTestSource)record.Byte();
						joint.VerifiedUnixMs = record.Long();
						joint.Watched = record.Bool();
						// Only joints with a positive Serial and a non-negative TrainId are kept.
						// A joint record too short to hold TrainId reads it as -1 and is dropped.
						if (joint.Serial > 0 && joint.TrainId >= 0) d.Joints.Add(joint);
					}
					int separationCount = r.Int();
					if (separationCount < 0 || separationCount > 32) return null;
					for (int i = 0; i < separationCount; i++)
					{
						var record = new PayloadReader(r.Bytes());
						var separation = new CouplerSeparationData
						{
							Serial = record.Int(),
							JointSerial = record.Int(),
							TrainId = record.HasMore ? record.Int() : -1,
							SeparatedId = record.HasMore ? record.Int() : -1,
							FrontKey = record.HasMore ? record.Int() : -1,
							RearKey = record.HasMore ? record.Int() : -1,
							FrontCar = record.String() ?? string.Empty,
							RearCar = record.String() ?? string.Empty,
							UnixMs = record.Long(),
							PressureLoss = record.Bool(),
							ResolvedUnixMs = record.Long(),
							Resolution = record.String() ?? string.Empty,
						};
						// A separation needs only a positive Serial to be kept.
						if (separation.Serial > 0) d.Separations.Add(separation);
					}
					return d;
				});

			PayloadRegistry.Register(PayloadId.CouplerCommand,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.Int(d.RequestId);
					w.Int(d.TrainId);
					w.Int(d.JointSerial);
					w.Double(d.Speed);
					w.Double(d.Acceleration);
					w.Int(d.PowerNotch);
					w.Int(d.MaximumPowerNotch);
					w.Double(d.TractionForceN);
					w.Double(d.MassKg);
					w.Double(d.Seconds);
						// The tug-test and result fields from Phase onward are written for every
						// Kind, so the layout does not change with the command.
						w.Byte((byte)d.Phase);
						w.Byte((byte)d.Source);
						w.String(d.Verdict);
						w.Double(d.MovementMetres);
						w.Double(d.GapMinMetres);
						w.Double(d.GapMaxMetres);
						w.Double(d.PullSeconds);
						w.Int(d.FrontKey);
						w.Int(d.RearKey);
						w.Bool(d.ValvesOpen);
						// A null Settings is passed to w.Bytes as null rather than as an encoded
						// default. The reader hands whatever r.Bytes() returns to
						// CouplerSettingsRecord.
						w.Bytes(d.Settings == null ? null : CouplerSettingsRecord(d.Settings));
						w.Byte((byte)d.ResultOf);
						w.Bool(d.Done);
						w.String(d.Refusal);
						w.String(d.Note);
						w.String(d.By);
						w.Long(d.UnixMs);
						w.Byte((byte)d.Role);
				},
				r =>
				{
					var d = new CouplerCommandData
					{
						Kind = (CouplerCommandKind)r.Byte(),
						RequestId = r.Int(),
						TrainId = r.HasMore ? r.Int() : -1,
						JointSerial = r.Int(),
						Speed = r.Double(),
						Acceleration = r.Double(),
						PowerNotch = r.Int(),
						MaximumPowerNotch = r.Int(),
						TractionForceN = r.Double(),
						MassKg = r.Double(),
						Seconds = r.Double(),
						Phase = (TugTestPhase)r.Byte(),
						Source = (TugTestSource)r.Byte(),
						Verdict = r.String() ?? string.Empty,
						MovementMetres = r.HasMore ? r.Double() : double.NaN,
						GapMinMetres = r.HasMore ? r.Double() : double.NaN,
						GapMaxMetres = r.HasMore ? r.Double() : double.NaN,
						PullSeconds = r.HasMore ? r.Double() : double.NaN,
						FrontKey = r.HasMore ? r.Int() : -1,
						RearKey = r.HasMore ? r.Int() : -1,
						ValvesOpen = r.Bool(),
						Settings = CouplerSettingsRecord(r.Bytes()),
						ResultOf = (CouplerCommandKind)r.Byte(),
						Done = r.Bool(),
						Refusal = r.String() ?? string.Empty,
						Note = r.String() ?? string.Empty,
						By = r.String() ?? string.Empty,
						UnixMs = r.Long(),
						Role = (UncouplingAuthorityRole)r.Byte()
					};
					// An undefined role byte becomes None.
					if (!Enum.IsDefined(typeof(UncouplingAuthorityRole), d.Role))
						d.Role = UncouplingAuthorityRole.None;
					if (d.Kind == CouplerCommandKind.None
						|| !Enum.IsDefined(typeof(CouplerCommandKind), d.Kind)) return null;
					// A TugTest command must carry a defined Phase other than None. Other kinds
					// are not checked on Phase.
					if (d.Kind == CouplerCommandKind.TugTest && (d.Phase == TugTestPhase.None
						|| !Enum.IsDefined(typeof(TugTestPhase), d.Phase))) return null;
					return d;
				});

			PayloadRegistry.Register(PayloadId.CouplerFailure,
				(w, d) =>
				{
					w.Int(d.Serial);
					w.Int(d.JointSerial);
					w.Int(d.TrainId);
					w.String(d.TrainName);
					w.Int(d.SeparatedId);
					w.String(d.SeparatedName);
					w.String(d.RunId);
					w.Int(d.FrontKey);
					w.Int(d.RearKey);
					w.String(d.FrontCar);
					w.String(d.RearCar);
					w.Byte((byte)d.Type);
					w.Byte((byte)d.Event);
					w.String(d.CoupledBy);
					w.Long(d.CoupledUnixMs);
					w.Double(d.Speed);
					w.Double(d.Position);
					w.Int(d.Rail);
					w.Long(d.UnixMs);
					w.Bool(d.ValvesOpen);
					w.Bool(d.PipeCharged);
					w.Double(d.PipeAheadKpa);
					w.Double(d.PipeBehindKpa);
					w.Bool(d.PressureLossEmergency);
					w.Bool(d.RemainingEmergency);
					w.Bool(d.SeparatedEmergency);
					w.String(d.Text);
					w.String(d.Detail);
					w.Int(d.RecoupleSerial);
					w.Int(d.OperationSerial);
					w.Bool(d.Verified);
					w.Int(d.ConsistSequence);
				},
				r =>
				{
					var d = new CouplerFailureData { Serial = r.Int() };
					// A record with nothing after Serial returns null, so the JointSerial field
					// must at least be present.
					if (!r.HasMore) return null;
					d.JointSerial = r.Int();
					d.TrainId = r.HasMore ? r.Int() : -1;
					d.TrainName = r.String() ?? string.Empty;
					d.SeparatedId = r.HasMore ? r.Int() : -1;
					d.SeparatedName = r.String() ?? string.Empty;
					d.RunId = r.String() ?? string.Empty;
					d.FrontKey = r.HasMore ? r.Int() : -1;
					d.RearKey = r.HasMore ? r.Int() : -1;
					d.FrontCar = r.String() ?? string.Empty;
					d.RearCar = r.String() ?? string.Empty;
					d.Type = (CouplerFailureType)r.Byte();
					// An undefined failure type is stored as None rather than rejecting the
					// record.
					if (!Enum.IsDefined(typeof(CouplerFailureType), d.Type))
						d.Type = CouplerFailureType.None;
					d.Event = (CouplingEventKind)r.Byte();
					d.CoupledBy = r.String() ?? string.Empty;
					d.CoupledUnixMs = r.Long();
					d.Speed = r.Double();
					d.Position = r.HasMore ? r.Double() : double.NaN;
					d.Rail = r.HasMore ? r.Int() : -1;
					d.UnixMs = r.Long();
					d.ValvesOpen = r.Bool();
					d.PipeCharged = r.Bool();
					d.PipeAheadKpa = r.HasMore ? r.Double() : double.NaN;
					d.PipeBehindKpa = r.HasMore ? r.Double() : double.NaN;
					d.PressureLossEmergency = r.Bool();
					d.RemainingEmergency = r.Bool();
					d.SeparatedEmergency = r.Bool();
					d.Text = r.String() ?? string.Empty;
					d.Detail = r.String() ?? string.Empty;
					d.RecoupleSerial = r.Int();
					d.OperationSerial = r.Int();
					d.Verified = r.Bool();
					d.ConsistSequence = r.Int();
					return d;
				});

			PayloadRegistry.Register(PayloadId.CouplerAdapterBook,
				(w, d) =>
				{
					w.Long(d.SessionUnixMs);
					w.Double(d.InstallSeconds);
					w.Double(d.RemoveSeconds);
					w.Double(d.LockSeconds);
					w.Double(d.UnlockSeconds);
					// The four lists go through the CouplerRecords writer with caps of 256, 64,
					// 512 and 1024, and the reader uses the same caps in the same order.
					CouplerRecords(w, d.Profiles, 256, CouplerProfileRecord);
					CouplerRecords(w, d.Catalogue, 64, CouplerAdapterTypeRecord);
					CouplerRecords(w, d.Adapters, 512, CouplerAdapterEndRecord);
					CouplerRecords(w, d.Ends, 1024, CouplerEndStatusRecord);
				},
				r =>
				{
					var d = new CouplerAdapterBookData { SessionUnixMs = r.Long() };
					// Missing durations fall back to 180, 120, 20 and 20 seconds for install,
					// remove, lock and unlock.
					d.InstallSeconds = r.HasMore ? r.Double() : 180;
					d.RemoveSeconds = r.HasMore ? r.Double() : 120;
					d.LockSeconds = r.HasMore ? r.Double() : 20;
					d.UnlockSeconds = r.HasMore ? r.Double() : 20;
					d.Profiles = CouplerRecords(r, 256, CouplerProfileRecord);
					// The lists are read as a chain: once one comes back null, the ones after it
					// are not read and stay null. A null Ends makes the whole book null.
					d.Catalogue = d.Profiles == null ? null
						: CouplerRecords(r, 64, CouplerAdapterTypeRecord);
					d.Adapters = d.Catalogue == null ? null
						: CouplerRecords(r, 512, CouplerAdapterEndRecord);
					d.Ends = d.Adapters == null ? null : CouplerRecords(r, 1024, CouplerEndStatusRecord);
					return d.Ends == null ? null : d;
				});

			PayloadRegistry.Register(PayloadId.CouplerAdapterCommand,
				(w, d) =>
				{
					w.Byte((byte)d.Kind);
					w.Int(d.RequestId);
					w.Int(d.TrainId);
					w.Byte((byte)d.End);
					w.String(d.AdapterKey);
					// A null list is written as a count of -1 instead of a run of records. The
					// reader pairs this with CouplerRecordsOrNone.
					if (d.Profiles == null) w.Int(-1);
					else CouplerRecords(w, d.Profiles, 256, CouplerProfileRecord);
					if (d.Catalogue == null) w.Int(-1);
					else CouplerRecords(w, d.Catalogue, 64, CouplerAdapterTypeRecord);
					w.String(d.By);
					w.Long(d.UnixMs);
					w.Byte((byte)d.ResultOf);
					w.Bool(d.Done);
					w.String(d.Refusal);
					w.String(d.Note);
				},
				r =>
				{
					var d = new CouplerAdapterCommandData
					{
						Kind = (CouplerAdapterCommandKind)r.Byte(),
						RequestId = r.Int(),
						TrainId = r.HasMore ? r.Int() : -1,
						End = (ConsistEnd)r.Byte(),
						AdapterKey = r.String() ?? string.Empty
					};
					d.Profiles = CouplerRecordsOrNone(r, 256, CouplerProfileRecord, out var invalid);
					// Catalogue is read only if Profiles was valid. Either one failing sets
					// invalid, and the command returns null.
					if (!invalid) d.Catalogue = CouplerRecordsOrNone(r, 64, CouplerAdapterTypeRecord, out invalid);
					if (invalid) return null;
					d.By = r.String() ?? string.Empty;
					d.UnixMs = r.Long();
					d.ResultOf = (CouplerAdapterCommandKind)r.Byte();
					d.Done = r.Bool();
					d.Refusal = r.String() ?? string.Empty;
					d.Note = r.String() ?? string.Empty;
					// Kind None, an undefined Kind, or an undefined End each reject the command.
					if (d.Kind == CouplerAdapterCommandKind.None
						|| !Enum.IsDefined(typeof(CouplerAdapterCommandKind), d.Kind)) return null;
					if (!Enum.IsDefined(typeof(ConsistEnd), d.End)) return null;
					return d;
				});
			#endregion
		}
	}
}
