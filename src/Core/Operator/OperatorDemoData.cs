/*
 * Simulates an operator console in memory and answers its endpoints from one shared world that
 * lasts across requests. Response reads the endpoint kind and an optional dictionary body. While
 * holding a single static lock, it reads or changes the World and wraps the result in a successful
 * APIResponse. The panel endpoint moves the simulation forward at most once per second before it
 * takes a snapshot, so calls ring, get answered and end only as often as the panel is polled.
 * Action endpoints look up calls and extensions by id or number and do nothing when they find
 * none. History and copilot data are generated from the endpoint argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MideVio.Core.Network;
using MideVio.Models;
using MideVio.Models.Operator;

namespace MideVio.Core.Operator;

/// <summary>
/// Consola de operadora viva (modo demo): un mundo mutable con extensiones, llamadas, aparcados,
/// colas y copiloto que evoluciona entre peticiones (timbra → en curso → termina, hold, transferir).
/// </summary>
public static class OperatorDemoData
{
    /// <summary>
    /// Every read and change of TheWorld, and every draw from Rng, happens inside Response while
    /// this lock is held, so concurrent requests take turns.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// One world for the whole process: changes made by action endpoints show up in every later
    /// panel snapshot.
    /// </summary>
    private static readonly World TheWorld = new();
    /// <summary>
    /// A shared Random. Tick, History and RandomCaller draw from it, and all of them are reached
    /// only from inside Response's lock.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>body incluido en la petición (call_id, to, extension…).</summary>
    public static string? Response(APIEndpoint endpoint, object? bodyObj)
    {
        // If the body is not a string-keyed dictionary, body becomes null. Every Str lookup then
        // returns null, and the World methods treat that as "not found" and change nothing.
        var body = bodyObj as System.Collections.Generic.IDictionary<string, object?>;
        lock (Lock)
        {
            switch (endpoint.Kind)
            {
                case EndpointKind.OperatorPanel:
                    // The simulation only advances here. Tick does nothing if less than a second
                    // has passed since the last real step.
                    TheWorld.Tick();
                    return Encode(TheWorld.Snapshot());
                case EndpointKind.CallHistory:
                case EndpointKind.OperatorExtensionCalls:
                    // Both endpoints return the same generated history. A missing argument becomes
                    // an empty string, which History turns into seed 0.
                    return Encode(TheWorld.History(endpoint.Arg ?? ""));

                case EndpointKind.OperatorHangup:
                    TheWorld.Hangup(Str("call_id"));
                    return Ack();
                case EndpointKind.OperatorHold:
                    TheWorld.SetState(Str("call_id"), LiveCallState.Held);
                    return Ack();
                case EndpointKind.OperatorResume:
                    TheWorld.SetState(Str("call_id"), LiveCallState.Talking);
                    return Ack();
                case EndpointKind.OperatorPark:
                    TheWorld.Park(Str("call_id"));
                    return Ack();
                case EndpointKind.OperatorRetrievePark:
                    TheWorld.Retrieve(Str("park_id"), Str("extension"));
                    return Ack();
                case EndpointKind.OperatorTransfer:
                    TheWorld.Transfer(Str("call_id"), Str("to"));
                    return Ack();
                case EndpointKind.OperatorSetDND:
                    // DND is switched on only when the body's "dnd" value is a boxed boolean true.
                    // A string such as "true", or a missing key, switches it off.
                    TheWorld.SetDND(Str("number"),
                        body != null && body.TryGetValue("dnd", out var d) && d is true);
                    return Ack();
                case EndpointKind.OperatorOriginate:
                    TheWorld.Originate(Str("to"), Str("from"));
                    return Ack();
                // These actions are acknowledged without touching the world, so nothing changes in
                // the next snapshot.
                case EndpointKind.OperatorPickup:
                case EndpointKind.OperatorMonitor:
                case EndpointKind.OperatorQueueAgent:
                    return Ack();

                case EndpointKind.OperatorCopilot:
                    return Encode(TheWorld.Copilot(endpoint.Arg ?? ""));

                // A null result marks an endpoint kind this demo does not handle.
                default:
                    return null;
            }

            // Reads a body value as text with ToString, so non-string values such as numbers are
            // accepted as ids. A missing key or a null value gives null.
            string? Str(string key) =>
                body != null && body.TryGetValue(key, out var v) && v != null ? v.ToString() : null;
        }
    }

    /// <summary>
    /// Every response, including plain acknowledgements, is marked Success = true. Failed lookups
    /// are not reported as errors.
    /// </summary>
    private static string Encode<T>(T? data) => Json.Serialize(new APIResponse<T> { Success = true, Data = data });
    /// <summary>
    /// The fixed acknowledgement returned by every action endpoint, whether or not the action
    /// changed anything.
    /// </summary>
    private static string Ack() => Encode(new OperatorActionResult { Message = "ok" });

    // ============================================================ mundo DEMO

    private sealed class DCall(string id, string peerNumber, string? peerName, CallDirection direction,
                               LiveCallState state, DateTime startedAt, string? viaQueue = null)
    {
        public string Id { get; } = id;
        public string PeerNumber { get; } = peerNumber;
        public string? PeerName { get; } = peerName;
        public CallDirection Direction { get; } = direction;
        /// <summary>
        /// State and StartedAt are the only mutable parts of a call. Tick, SetState and answering a
        /// ringing call change them in place, while the peer and direction stay fixed.
        /// </summary>
        public LiveCallState State { get; set; } = state;
        public DateTime StartedAt { get; set; } = startedAt;
        public string? ViaQueue { get; } = viaQueue;

        /// <summary>
        /// Builds a new LiveCall from the current values, so a snapshot shows the state as it was
        /// at the moment it was taken.
        /// </summary>
        public LiveCall Live() => new()
        {
            Id = Id, PeerNumber = PeerNumber, PeerName = PeerName, Direction = Direction,
            State = State, StartedAt = StartedAt, ViaQueue = ViaQueue,
        };
    }

    /// <summary>
    /// A simulated extension. Presence is kept separately from the calls list, and each World
    /// operation updates it by hand. Dnd is a flag that stays set while presence changes.
    /// </summary>
    private sealed class DExt(string number, string name, string department,
                              ExtensionType type = ExtensionType.User,
                              PresenceState presence = PresenceState.Available,
                              bool dnd = false, List<DCall>? calls = null)
    {
        public string Number { get; } = number;
        public string Name { get; } = name;
        public ExtensionType Type { get; } = type;
        public string Department { get; } = department;
        public PresenceState Presence { get; set; } = presence;
        public bool Dnd { get; set; } = dnd;
        /// <summary>
        /// Calls are kept in arrival order. The FirstOrDefault lookups in Tick and Find act on the
        /// earliest matching call.
        /// </summary>
        public List<DCall> Calls { get; } = calls ?? [];

        /// <summary>
        /// Projects the extension and all its calls into the DTO used by the panel snapshot.
        /// </summary>
        public OperatorExtensionDTO Dto() => new()
        {
            Number = Number, Name = Name, Type = Type, Department = Department,
            Presence = Presence, Dnd = Dnd, Calls = Calls.Select(c => c.Live()).ToList(),
        };
    }

    /// <summary>
    /// Holds the mutable demo state: extensions with their calls, parked calls, the time of the
    /// last tick, and a counter for new call ids.
    /// </summary>
    private sealed class World
    {
        private readonly List<DExt> _exts;
        private readonly List<ParkedCall> _parked;
        /// <summary>
        /// Starting at construction time means the first panel request within a second of startup
        /// does not advance the simulation.
        /// </summary>
        private DateTime _lastTick = DateTime.Now;
        /// <summary>
        /// Pre-incremented by NextId, so the first generated id is "c-1001". The seeded ids
        /// "c-100"…"c-302" are different strings, so the two never collide.
        /// </summary>
        private int _seq = 1000;

        /// <summary>
        /// Seeds a fixed starting scene. Call start times are offsets before now, so their timers
        /// already read 92, 241, 3, 415 and 37 seconds on the first snapshot.
        /// </summary>
        public World()
        {
            var now = DateTime.Now;
            _exts =
            [
                new("100", "Marta Gómez", "Recepción", presence: PresenceState.Talking, calls:
                [
                    // María llama y Marta la atiende: queda en curso
                    new DCall("c-100", "+34 612 345 678", "María García", CallDirection.Inbound,
                              LiveCallState.Talking, now.AddSeconds(-92)),
                ]),
                new("101", "Lucía Fernández", "Recepción"),
                new("200", "Carlos Ruiz", "Ventas", presence: PresenceState.Talking, calls:
                [
                    new DCall("c-200", "+34 622 111 222", "Restaurante El Olivo", CallDirection.Outbound,
                              LiveCallState.Talking, now.AddSeconds(-241)),
                ]),
                new("201", "Nuria Pérez", "Ventas"),
                new("202", "Diego Navarro", "Ventas", presence: PresenceState.Ringing, calls:
                [
                    new DCall("c-202", "+34 655 999 000", "Ana Torres", CallDirection.Inbound,
                              LiveCallState.Ringing, now.AddSeconds(-3)),
                ]),
                new("203", "Pablo Moreno", "Ventas", presence: PresenceState.Dnd, dnd: true),
                new("300", "Ana Torres", "Soporte", calls:
                [
                    new DCall("c-300", "+34 666 222 333", "Pedro Jiménez", CallDirection.Inbound,
                              LiveCallState.Held, now.AddSeconds(-415), viaQueue: "901"),
                ], presence: PresenceState.Held),
                new("301", "Javier Sánchez", "Soporte"),
                new("302", "Sofía Romero", "Soporte", presence: PresenceState.Talking, calls:
                [
                    new DCall("c-302", "300", "Ana Torres", CallDirection.Internal,
                              LiveCallState.Talking, now.AddSeconds(-37)),
                ]),
                new("303", "Hugo Díaz", "Soporte", presence: PresenceState.Offline),
                new("400", "Pedro Jiménez", "Administración"),
                new("401", "Elena Castro", "Administración", presence: PresenceState.Offline),
                new("500", "Luis Herrera", "Dirección", presence: PresenceState.Dnd, dnd: true),
                new("501", "Carmen Vidal", "Dirección"),
                new("600", "Grupo Comercial", "Grupos", type: ExtensionType.RingGroup),
                new("800", "Menú principal", "IVR", type: ExtensionType.Ivr),
                new("900", "Atención al cliente", "Colas", type: ExtensionType.Queue),
                new("901", "Soporte técnico", "Colas", type: ExtensionType.Queue),
            ];

            // One call starts already parked in lot 701, so the first Park picks lot 702.
            _parked =
            [
                new ParkedCall
                {
                    Id = "p-701", Lot = "701", PeerNumber = "+34 677 888 999", PeerName = "Sofía Romero",
                    ParkedBy = "100", ParkedByName = "Marta Gómez", Since = now.AddSeconds(-58),
                    TimeoutSeconds = 180,
                },
            ];
        }

        /// <summary>
        /// Every call created after startup (random arrivals, retrieves, transfers, originates)
        /// gets a fresh id from this counter.
        /// </summary>
        private string NextId() => $"c-{++_seq}";

        // -------------------------------------------------------- tick vivo

        public void Tick()
        {
            var now = DateTime.Now;
            // Limits the simulation to one step per second however often the panel is polled.
            // Between steps, snapshots repeat the same state.
            if ((now - _lastTick).TotalSeconds < 1) return;
            _lastTick = now;

            // Only user extensions are simulated. Calls sent to ring groups, IVRs or queues stay
            // in whatever state they were given.
            foreach (var e in _exts.Where(e => e.Type == ExtensionType.User))
            {
                var ringing = e.Calls.FirstOrDefault(c => c.State == LiveCallState.Ringing);
                // A call rings for more than 5 seconds before it is resolved. Only the first
                // ringing call is looked at each step.
                if (ringing is not null && (now - ringing.StartedAt).TotalSeconds > 5)
                {
                    // Next(10) returns 0–9, so values 0–7 (8 in 10) answer the call and 8–9 drop
                    // it.
                    if (Rng.Next(10) < 8)
                    {
                        ringing.State = LiveCallState.Talking;   // la contestan
                        ringing.StartedAt = now;                 // el cronómetro arranca al hablar
                        e.Presence = PresenceState.Talking;
                    }
                    else
                    {
                        e.Calls.Remove(ringing);                 // nadie contesta / cuelgan
                        // Presence goes back to Dnd or Available according to the flag, even if
                        // the extension still has other calls, such as a held one.
                        e.Presence = e.Dnd ? PresenceState.Dnd : PresenceState.Available;
                    }
                }

                var talking = e.Calls.FirstOrDefault(c => c.State == LiveCallState.Talking);
                // The limit is redrawn from 55–160 seconds on every step. A call older than 160 s
                // always ends, and one between 55 and 160 s ends at random. A call answered in
                // this same step has an age of 0 and stays.
                if (talking is not null && (now - talking.StartedAt).TotalSeconds > Rng.Next(55, 161))
                {
                    e.Calls.Remove(talking);
                    e.Presence = e.Dnd ? PresenceState.Dnd : PresenceState.Available;
                }

                // Only an idle, available extension can get a new call, with a 4-in-100 chance per
                // step. DND, offline and busy extensions are never offered one.
                if (e.Presence == PresenceState.Available && e.Calls.Count == 0 && Rng.Next(100) < 4)
                {
                    e.Calls.Add(new DCall(NextId(), RandomCaller(), null, CallDirection.Inbound,
                                          LiveCallState.Ringing, now));
                    e.Presence = PresenceState.Ringing;
                }
            }
        }

        /// <summary>
        /// A point-in-time view for the panel: extension DTOs, a new list of the parked entries,
        /// and the queue figures.
        /// </summary>
        public OperatorPanelSnapshot Snapshot() => new()
        {
            Extensions = _exts.Select(e => e.Dto()).ToList(),
            Parked = [.. _parked],
            Queues = LiveQueues(),
        };

        private List<QueueStatus> LiveQueues()
        {
            // Only queue 901 reacts to the world. It shows one caller waiting while any extension
            // holds a held call that came through it. All other queue numbers and agent rows are
            // fixed and do not follow presence changes in _exts.
            var itSupportOnHold = _exts.Any(e => e.Calls.Any(c =>
                c.State == LiveCallState.Held && c.ViaQueue == "901"));

            return
            [
                new QueueStatus
                {
                    Number = "900", Name = "Atención al cliente", Waiting = 2,
                    LongestWaitSeconds = 47, AgentsAvailable = 3, AgentsBusy = 1, AgentsPaused = 1,
                    AnsweredToday = 38, AbandonedToday = 2, SlaPercent = 92,
                    Agents =
                    [
                        Mk("200", "Carlos Ruiz", PresenceState.Talking, false, "Restaurante El Olivo", 12),
                        Mk("201", "Nuria Pérez", PresenceState.Available, false, null, 9),
                        Mk("202", "Diego Navarro", PresenceState.Ringing, false, null, 7),
                        Mk("203", "Pablo Moreno", PresenceState.Dnd, true, null, 4),
                    ],
                },
                new QueueStatus
                {
                    Number = "901", Name = "Soporte técnico", Waiting = itSupportOnHold ? 1 : 0,
                    LongestWaitSeconds = itSupportOnHold ? 95 : 0,
                    AgentsAvailable = 2, AgentsBusy = 1, AgentsPaused = 0,
                    AnsweredToday = 51, AbandonedToday = 4, SlaPercent = 87,
                    Agents =
                    [
                        Mk("300", "Ana Torres", PresenceState.Held, false, "Pedro Jiménez", 15),
                        Mk("301", "Javier Sánchez", PresenceState.Available, false, null, 11),
                        Mk("302", "Sofía Romero", PresenceState.Talking, false, "Ana Torres", 13),
                    ],
                },
            ];
        }

        /// <summary>
        /// Searches extensions in list order and returns the first call with the id, together with
        /// its owning extension. A null id finds nothing.
        /// </summary>
        private (DExt ext, DCall call)? Find(string? callId)
        {
            if (callId is null) return null;
            foreach (var e in _exts)
            {
                var c = e.Calls.FirstOrDefault(c => c.Id == callId);
                if (c is not null) return (e, c);
            }
            return null;
        }

        public void Hangup(string? callId)
        {
            // An unknown or null call id leaves everything unchanged.
            if (Find(callId) is not var (e, c)) return;
            e.Calls.Remove(c);
            // Presence is reset only when no calls remain. An extension that still has a held or
            // ringing call keeps its current presence.
            if (e.Calls.Count == 0)
                e.Presence = e.Dnd ? PresenceState.Dnd : PresenceState.Available;
        }

        public void SetState(string? callId, LiveCallState state)
        {
            if (Find(callId) is not var (e, c)) return;
            c.State = state;
            // Presence follows the new state directly: Held for hold, and Talking for anything
            // else, including a resume of a call that was still ringing.
            e.Presence = state == LiveCallState.Held ? PresenceState.Held : PresenceState.Talking;
        }

        public void Park(string? callId)
        {
            if (Find(callId) is not var (e, c)) return;
            e.Calls.Remove(c);
            if (e.Calls.Count == 0)
                e.Presence = e.Dnd ? PresenceState.Dnd : PresenceState.Available;

            const int firstLot = 701;
            // The lowest lot from 701 up that no parked call holds: with 701 and 702 parked and
            // 701 retrieved, the next park gets "701" again.
            var lot = Enumerable.Range(firstLot, _parked.Count + 1)
                .Select(n => n.ToString()).First(l => _parked.All(p => p.Lot != l));
            // The parked entry copies only the peer. The original call id is dropped, and a
            // retrieve creates a new call with a new id.
            _parked.Add(new ParkedCall
            {
                Id = $"p-{lot}", Lot = lot, PeerNumber = c.PeerNumber, PeerName = c.PeerName,
                ParkedBy = e.Number, ParkedByName = e.Name, Since = DateTime.Now, TimeoutSeconds = 180,
            });
        }

        public void Retrieve(string? parkId, string? number)
        {
            // The entry is fetched before it is removed because its peer data is needed for the
            // new call.
            var p = _parked.FirstOrDefault(p => p.Id == parkId);
            if (parkId is null || p is null) return;
            // The parked entry is removed before the target is resolved. If neither the requested
            // number nor the fallback extension "100" exists, the entry is not put back.
            _parked.RemoveAll(p => p.Id == parkId);

            // A missing or unknown extension falls back to extension "100". The call is then
            // re-created as an inbound call that is already talking, with no ringing phase.
            var target = _exts.FirstOrDefault(e => e.Number == number) ?? _exts.FirstOrDefault(e => e.Number == "100");
            if (target is null) return;
            target.Calls.Add(new DCall(NextId(), p.PeerNumber, p.PeerName, CallDirection.Inbound,
                                       LiveCallState.Talking, DateTime.Now));
            target.Presence = PresenceState.Talking;
        }

        public void Transfer(string? callId, string? number)
        {
            // The target is resolved first. If either the call or the target is missing, neither
            // side changes.
            var to = _exts.FirstOrDefault(e => e.Number == number);
            if (Find(callId) is not var (e, c) || to is null) return;
            e.Calls.Remove(c);
            if (e.Calls.Count == 0)
                e.Presence = e.Dnd ? PresenceState.Dnd : PresenceState.Available;

            // The transferred call arrives as a new inbound ringing call with a fresh id and a
            // restarted timer. The target's type is not checked, so queue or IVR extensions can
            // receive it and will stay ringing, because Tick skips them.
            to.Calls.Add(new DCall(NextId(), c.PeerNumber, c.PeerName, CallDirection.Inbound,
                                   LiveCallState.Ringing, DateTime.Now));
            // Only an available target shows Ringing. A target that is on DND, busy or offline
            // keeps its presence while the ringing call sits in its list.
            if (to.Presence == PresenceState.Available) to.Presence = PresenceState.Ringing;
        }

        public void SetDND(string? number, bool on)
        {
            var e = _exts.FirstOrDefault(e => e.Number == number);
            if (e is null) return;
            e.Dnd = on;
            // Turning DND on changes presence only when IsBusy reports false. Otherwise the flag
            // waits until the calls end and the reset picks Dnd. Turning it off restores Available
            // only if presence was exactly Dnd.
            if (on && !e.Presence.IsBusy()) e.Presence = PresenceState.Dnd;
            else if (!on && e.Presence == PresenceState.Dnd) e.Presence = PresenceState.Available;
        }

        public void Originate(string? to, string? from)
        {
            // A destination is required. A missing "from" falls back to extension "100", as in
            // Retrieve.
            if (to is null) return;
            var caller = _exts.FirstOrDefault(e => e.Number == from) ?? _exts.FirstOrDefault(e => e.Number == "100");
            if (caller is null) return;
            // An originated call is talking at once, with no ringing on either side. The dialled
            // number becomes the peer, with no name.
            caller.Calls.Add(new DCall(NextId(), to, null, CallDirection.Outbound,
                                       LiveCallState.Talking, DateTime.Now));
            caller.Presence = PresenceState.Talking;
        }

        // -------------------------------------------------------- registros

        public List<CallRecord> History(string number)
        {
            var rows = new List<CallRecord>();
            var others = new[] { "María García", "Carlos Ruiz", "Laura Martín", "Javier Sánchez", "Ana Torres",
                                  "Pedro Jiménez", "Sofía Romero", "Diego Navarro" };
            var numbers = new[] { "+34 612 345 678", "+34 622 111 222", "+34 633 444 555", "+34 644 777 888",
                                   "+34 655 999 000", "+34 666 222 333" };
            // A numeric extension seeds the rows. Any other text seeds 0. Example: "202" gives 10
            // + 202 % 6 = 14 rows, and "abc" gives 10 rows.
            var seed = int.TryParse(number, out var n) ? n : 0;
            var count = 10 + seed % 6;
            for (var i = 0; i < count; i++)
            {
                // Despite the name, rows where outbound is true are recorded as Inbound with the
                // other party as caller. That is two of every three rows (i % 3 != 0).
                var outbound = i % 3 != 0;          // mayoría entrantes
                // Every fifth row is missed, so row 0 is always missed and never has a duration,
                // recording, transcription or sentiment.
                var missed = i % 5 == 0;
                // Rows are spaced 5400 s apart and shifted back by seed minutes. For "202", row 0
                // started 5400 + 12120 = 17520 s ago.
                var started = DateTime.Now.AddSeconds(-((i + 1) * 5400 + seed * 60));
                // Durations are random on each request (35–420 s), so repeated calls give the same
                // rows but with different lengths.
                int? dur = missed ? null : Rng.Next(35, 421);
                var other = numbers[(i + seed) % numbers.Length];
                var otherName = others[(i + seed) % others.Length];
                // Ids are 50000 + seed × 100 + i, for example 70203 for row 3 of "202". A
                // recording is attached to answered even rows. A transcription and sentiment are
                // attached to answered rows where i % 4 == 0, with sentiment picked by i % 3: row
                // 4 is neutral and row 8 is negative.
                rows.Add(new CallRecord
                {
                    Id = 50000 + seed * 100 + i,
                    TenantId = 1,
                    ExtensionId = int.TryParse(number, out var ext) ? ext : null,
                    CallerNumber = outbound ? other : number,
                    CallerName = outbound ? otherName : null,
                    CalleeNumber = outbound ? number : other,
                    CalleeName = outbound ? null : otherName,
                    Direction = outbound ? CallDirection.Inbound : CallDirection.Outbound,
                    Status = missed ? CallStatus.Missed : CallStatus.Answered,
                    StartTime = started,
                    EndTime = dur is int d ? started.AddSeconds(d) : null,
                    Duration = dur,
                    RecordingUrl = !missed && i % 2 == 0 ? $"https://demo/rec/{number}-{i}.mp3" : null,
                    Transcription = !missed && i % 4 == 0 ? $"Transcripción de ejemplo de la llamada con {otherName}." : null,
                    Sentiment = !missed && i % 4 == 0 ? (new[] { "positive", "neutral", "negative" })[i % 3] : null,
                });
            }
            return rows;
        }

        // -------------------------------------------------------- copiloto

        public CopilotSuggestion Copilot(string callId)
        {
            // A small local factory that keeps the transcript lists below short.
            static CopilotLine L(string id, string speaker, string text) =>
                new() { Id = id, Speaker = speaker, Text = text };

            // The peer is the matching call's name, then its number. If the call is not found, a
            // generic phrase takes its place in the Reason text.
            var peer = PeerName(callId) ?? "el cliente";
            var scenarios = new[]
            {
                new CopilotSuggestion
                {
                    Intent = "Facturación", SuggestedExtension = "400", SuggestedName = "Pedro Jiménez (Administración)",
                    Reason = $"{peer} menciona un cargo incorrecto en su última factura.",
                    Sentiment = "neutral",
                    Summary = "El cliente reclama un cargo duplicado de 19,90 € y pide revisión de su factura de junio.",
                    Transcript =
                    [
                        L("l1", "Cliente", "Hola, creo que me habéis cobrado dos veces este mes."),
                        L("l2", "Agente", "Lo siento, déjeme revisarlo enseguida."),
                        L("l3", "Cliente", "Son 19,90 € que aparecen repetidos."),
                    ],
                },
                new CopilotSuggestion
                {
                    Intent = "Soporte técnico", SuggestedExtension = "300", SuggestedName = "Ana Torres (Soporte)",
                    Reason = $"{peer} no consigue registrar su teléfono y suena molesto.",
                    Sentiment = "negative",
                    Summary = "El cliente lleva dos días sin servicio; el terminal no registra. Requiere soporte nivel 2.",
                    Transcript =
                    [
                        L("l1", "Cliente", "¡Llevo dos días sin poder llamar!"),
                        L("l2", "Agente", "Entiendo su frustración, vamos a solucionarlo."),
                        L("l3", "Cliente", "El teléfono dice 'no registrado' todo el rato."),
                    ],
                },
                new CopilotSuggestion
                {
                    Intent = "Ventas / nueva línea", SuggestedExtension = "200", SuggestedName = "Carlos Ruiz (Ventas)",
                    Reason = $"{peer} pregunta por ampliar su plan con más extensiones.",
                    Sentiment = "positive",
                    Summary = "Cliente interesado en añadir 5 extensiones y una centralita IA. Oportunidad de venta.",
                    Transcript =
                    [
                        L("l1", "Cliente", "Queríamos añadir cinco líneas más a la empresa."),
                        L("l2", "Agente", "¡Genial! Le paso con el equipo comercial."),
                        L("l3", "Cliente", "Y nos interesa lo del asistente con IA."),
                    ],
                },
            };
            // The scenario depends only on the id's characters, so the same call always gets the
            // same one. For "c-100", 99 + 45 + 49 + 48 + 48 = 289, and 289 % 3 = 1 picks the
            // support scenario. An empty id sums to 0 and picks the first.
            var key = callId.Sum(ch => (int)ch);   // determinista por llamada
            return scenarios[key % scenarios.Length];
        }

        private string? PeerName(string callId)
        {
            foreach (var e in _exts)
            {
                var c = e.Calls.FirstOrDefault(c => c.Id == callId);
                // Uses the same search order as Find. A call with no name falls back to its
                // number.
                if (c is not null) return c.PeerName ?? c.PeerNumber;
            }
            return null;
        }

        // -------------------------------------------------------- helpers

        private static string RandomCaller()
        {
            // Builds one of three prefixes followed by eight random digits, with no spaces, unlike
            // the spaced numbers in the seeded data.
            var p = new[] { "+34 6", "+34 7", "+34 9" }[Rng.Next(3)] + new string(Enumerable.Range(0, 8)
                .Select(_ => (char)('0' + Rng.Next(10))).ToArray());
            return p;
        }

        /// <summary>
        /// Shorthand for the fixed queue-agent rows in LiveQueues.
        /// </summary>
        private static QueueAgent Mk(string n, string name, PresenceState p, bool paused, string? to, int calls) =>
            new() { Number = n, Name = name, Presence = p, Paused = paused, TalkingTo = to, CallsToday = calls };
    }
}
