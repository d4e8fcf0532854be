using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace HolidayShared
{
    // Christmas decorations shared by the mods: the host decides, by its setting or its date, and clients follow the host.
    /// <summary>
    /// Pure date rules with no game state; `Holiday` supplies the config and the clock.
    /// </summary>
    internal static class Season
    {
        // 1 December to 6 January.
        internal static bool IsChristmas(DateTime day)
        {
            // Any year counts: 31 December and 1 January are in, 30 November and 7 January are
            // out.
            return day.Month == 12 || (day.Month == 1 && day.Day <= 6);
        }

        internal static bool Decide(ChristmasMode mode, DateTime today)
        {
            // Off is never Christmas and On always is; only Auto looks at the date.
            return mode == ChristmasMode.On || (mode == ChristmasMode.Auto && IsChristmas(today));
        }

        // ChristmasTestDate pretends the calendar says something else, so the festive look can be seen in March. "12-24"
        // borrows the real year, which is what putting a date in this box actually means.
        internal static DateTime Today(string testDate, DateTime now, out bool overridden)
        {
            // Text that doesn't parse counts as no test date, so the real date is used and
            // `overridden` comes back false.
            overridden = TryParse(testDate, now, out DateTime day);
            return overridden ? day : now.Date;
        }

        internal static bool TryParse(string testDate, DateTime now, out DateTime day)
        {
            day = default(DateTime);
            string text = (testDate ?? "").Trim();
            if (text.Length == 0)
            {
                return false;
            }

            // A full year-month-day is tried first, so a written year wins over the current one.
            if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return true;
            }

            // Month-day alone gets the current year put in front, so "12-24" becomes this year's
            // 24 December. Anything else, such as an impossible day, fails both tries.
            if (DateTime.TryParseExact(now.Year + "-" + text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return true;
            }

            return false;
        }

        internal static string Why(ChristmasMode mode, DateTime today, bool overridden)
        {
            if (mode == ChristmasMode.On)
            {
                return "set to On";
            }
            if (mode == ChristmasMode.Off)
            {
                return "set to Off";
            }

            // For example "24 Dec (test date)". The invariant culture keeps month names the same
            // whatever the machine's locale.
            string date = today.ToString("d MMM", CultureInfo.InvariantCulture) + (overridden ? " (test date)" : "");
            return IsChristmas(today) ? "Auto, " + date + " is in 1 Dec to 6 Jan" : "Auto, " + date + " is outside 1 Dec to 6 Jan";
        }
    }

    // One of these per mod. The host decides when the lobby opens, at each landing and now and then in orbit; a client
    // follows the host's word, which comes with the mod's own broadcast or as a named message of its own.
    internal sealed class Holiday
    {
        internal readonly ConfigEntry<ChristmasMode> Mode;
        internal readonly ConfigEntry<string> TestDate;

        private readonly string _tag;
        private readonly ManualLogSource _log;
        private readonly Action _broadcast;
        private readonly string _msgAsk;
        private readonly string _msgState;

        private NetworkManager _nm;
        private bool _ownRegistered;
        /// <summary>
        /// On the host, `_decided` says a decision was taken this session and `_hostOn` holds it.
        /// On a client, `_hostKnown` says the host's word arrived and `_hostWord` holds it.
        /// EndSession clears all four.
        /// </summary>
        private bool _decided;
        private bool _hostOn;
        private bool _hostKnown;
        private bool _hostWord;
        /// <summary>
        /// What the handlers were last told. It starts false, so `Changed` first fires when
        /// Christmas turns on.
        /// </summary>
        private bool _last;
        private float _nextDateCheck;
        private float _nextAsk;
        private int _asks;
        private bool _wasLanded;

        internal event Action<bool> Changed;

        // Why Christmas is what it is, on the host's machine: F6 shows it and the log shows it, so "why isn't there
        // snow" is answered in one place instead of by counting the host's months.
        private string _why = "not in a lobby";

        internal Holiday(ConfigFile config, ManualLogSource log, string tag, Action broadcast = null)
        {
            _tag = tag;
            _log = log;
            _broadcast = broadcast;
            // The names carry the mod's tag, so two mods using this class don't answer each
            // other's messages.
            _msgAsk = tag + ".Xmas.Ask";
            _msgState = tag + ".Xmas";

            Mode = config.Bind(
                "Holiday",
                "Christmas",
                ChristmasMode.Auto,
                "Christmas decorations. Auto: on from 1 December to 6 January by the host's date. On or Off: always. The host's setting counts for everyone; a client follows the host, and stays off when the host doesn't have it.");
            TestDate = config.Bind(
                "Holiday",
                "ChristmasTestDate",
                "",
                "Testing: the date Auto pretends it is, as 2026-12-24 or 12-24 (this year). Blank uses the real date.");
            // Decide does nothing off the host, so a change made by a client is only saved.
            Mode.SettingChanged += delegate { Decide("Christmas set to " + Mode.Value); };
            TestDate.SettingChanged += delegate { Decide("test date " + (string.IsNullOrWhiteSpace(TestDate.Value) ? "cleared" : TestDate.Value)); };

            // Polls for the lobby and landings. Hidden, persistent: it survives the game scene being destroyed and
            // reloaded between a quit and the next lobby.
            GameObject host = new GameObject("HolidayRunner." + tag);
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<HolidayRunner>().Holiday = this;
        }

        internal bool On
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening)
                {
                    return false;
                }
                if (nm.IsServer)
                {
                    // The first read in a lobby can come before Tick has run; deciding here stops
                    // a host that is on from answering off.
                    if (!_decided)
                    {
                        Decide("lobby opened");
                    }
                    return _hostOn;
                }
                // A client with no word from the host stays off, whatever its own setting or date.
                return _hostKnown && _hostWord;
            }
        }

        internal string Why => IsClient ? (_hostKnown ? "the host's word" : "no word from the host") : _why;

        internal bool IsClient
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && !nm.IsServer;
            }
        }

        internal bool IsHost
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && nm.IsServer;
            }
        }

        // The byte a mod appends to what it sends; the client's reader tells whether it is there by how much is left.
        internal byte Field => (byte)(On ? 1 : 0);

        internal void WriteField(FastBufferWriter w)
        {
            w.WriteValueSafe(Field);
        }

        // A client reads the host's byte, if the host sent one.
        internal void ReadField(FastBufferReader r)
        {
            // At least one unread byte means the host appended the field, and only its low bit
            // counts.
            if (r.Position + 1 <= r.Length)
            {
                r.ReadValueSafe(out byte b);
                FromHost((b & 1) != 0);
            }
            else
            {
                // a host on the previous version: it sends no Christmas field, so its Auto stays out of this client
                // rather than the others seeing a Christmas the host doesn't have
                FromHost(null);
            }
        }

        // The host's word, however it arrived. Auto's date on this machine cannot vouch for a word that didn't.
        internal void FromHost(bool? on)
        {
            // Ignored on the host and outside a lobby, where the host's own decision counts.
            if (!IsClient)
            {
                return;
            }

            // `moved` catches a new value and also the word appearing or vanishing, so the log
            // gets one line per real change. Handlers are still checked on every call.
            bool moved = _hostKnown != on.HasValue || _hostWord != (on ?? false);
            _hostKnown = on.HasValue;
            _hostWord = on ?? false;
            if (moved)
            {
                _log.LogInfo(_tag + ": Christmas " + (on == true ? "on" : "off") + ", " + (on.HasValue ? "the host's word" : "the host sends no Christmas field") + ".");
            }
            Refresh();
        }

        // The host's decision, re-taken at landings, in orbit and at config changes. `reason` says why, for the log; the
        // word goes out only when the answer changed after the first decision.
        internal void Decide(string reason)
        {
            if (!IsHost)
            {
                return;
            }
            DateTime today = Season.Today(TestDate.Value, DateTime.Now, out bool testDate);
            bool on = Season.Decide(Mode.Value, today);
            _why = Season.Why(Mode.Value, today, testDate);
            // `_why` is refreshed even when the answer stays the same, so F6 shows the current
            // reason.
            bool first = !_decided;
            bool changed = first || on != _hostOn;
            _decided = true;
            _hostOn = on;
            if (!changed)
            {
                return;
            }
            _log.LogInfo(_tag + ": Christmas " + (on ? "on" : "off") + " (" + _why + "; " + reason + ").");
            Refresh();
            // The first decision isn't pushed; clients get it by asking, or with the mod's own
            // broadcast.
            if (!first)
            {
                Broadcast();
            }
        }

        // Push the word now. A mod that gave its own broadcast sends the field with it; otherwise each client gets a
        // named message, which clients without the mod ignore.
        internal void Broadcast()
        {
            if (!IsHost)
            {
                return;
            }
            if (_broadcast != null)
            {
                // A failing broadcast is only logged, so Decide and the config event that called
                // it still finish.
                try
                {
                    _broadcast();
                }
                catch (Exception e) { _log.LogWarning(_tag + ": Christmas broadcast: " + e.Message); }
                return;
            }
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
            {
                // The host reads its own decision directly, so only remote clients get the
                // message.
                if (id != NetworkManager.ServerClientId)
                {
                    SendState(id);
                }
            }
        }

        // Polled: the lobby appears and goes with no hook of its own, and `CustomMessagingManager` is null between
        // lobbies even though `IsListening` says otherwise.
        internal void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // Leaving a lobby clears the session, and the Refresh below tells handlers it is
                // off.
                if (_nm != null)
                {
                    EndSession();
                }
                Refresh();
                return;
            }
            // A different NetworkManager is a new session, so the old one's handlers and decision
            // are dropped first.
            if (nm != _nm)
            {
                if (_nm != null)
                {
                    EndSession();
                }
                _nm = nm;
            }

            if (_broadcast == null)
            {
                TickOwnMessage(nm);
            }

            if (nm.IsServer)
            {
                // landing is when the day begins, so the edge is the landing itself; in orbit the date is checked
                // every ten seconds.
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null)
                {
                    bool landed = sor.shipHasLanded;
                    // Only the rising edge counts, so staying landed doesn't re-decide on every
                    // tick.
                    if (landed && !_wasLanded)
                    {
                        Decide("landing");
                    }
                    else if (sor.inShipPhase && Time.unscaledTime >= _nextDateCheck)
                    {
                        // `_nextDateCheck` starts at 0 each session, so the first tick in orbit
                        // decides at once.
                        _nextDateCheck = Time.unscaledTime + 10f;
                        Decide("in orbit");
                    }
                    _wasLanded = landed;
                }
                else if (!_decided)
                {
                    // With no round yet, the host decides once.
                    Decide("lobby opened");
                }
            }
            Refresh();
        }

        private void EndSession()
        {
            // Only handlers this instance registered are removed. A failure is ignored so the
            // reset below always runs.
            if (_ownRegistered && _nm != null && _nm.CustomMessagingManager != null)
            {
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgAsk); } catch { }
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgState); } catch { }
            }
            _nm = null;
            _ownRegistered = false;
            _decided = false;
            _hostOn = false;
            _hostKnown = false;
            _hostWord = false;
            _why = "not in a lobby";
            _nextDateCheck = 0f;
            _nextAsk = 0f;
            // `_asks` goes back to 0, so the next lobby starts with quick asks again.
            _asks = 0;
            _wasLanded = false;
        }

        // Tells the handlers when the answer moves; one that fails does not stop the rest.
        private void Refresh()
        {
            bool on = On;
            if (on == _last)
            {
                return;
            }
            _last = on;
            // Read once, so handlers added or removed during the calls don't change this round.
            Action<bool> handlers = Changed;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(on);
                }
                catch (Exception e) { _log.LogError(_tag + ": Christmas " + (on ? "on" : "off") + " handler: " + e); }
            }
        }

        private void TickOwnMessage(NetworkManager nm)
        {
            // Registered once per session. EndSession clears `_ownRegistered`, so the next lobby
            // registers again on its own manager.
            if (!_ownRegistered)
            {
                CustomMessagingManager mm = nm.CustomMessagingManager;
                if (nm.IsServer)
                {
                    // A client that came in after the day began asks, and the host answers with its word.
                    mm.RegisterNamedMessageHandler(_msgAsk, (sender, r) => SendState(sender));
                }
                else
                {
                    mm.RegisterNamedMessageHandler(_msgState, (sender, r) => ReadField(r));
                }
                _ownRegistered = true;
            }

            // Until the host's word comes, ask every three seconds for the first ten tries, then every fifteen.
            if (nm.IsServer || !nm.IsConnectedClient || _hostKnown || Time.unscaledTime < _nextAsk)
            {
                return;
            }
            // `_asks` is read before the increment, so asks go out at 0, 3, … 30 seconds (eleven
            // asks), then at 45, 60 and so on. Each time is rounded up to the runner's
            // quarter-second tick.
            _nextAsk = Time.unscaledTime + (_asks < 10 ? 3f : 15f);
            _asks++;
            Send(_msgAsk, NetworkManager.ServerClientId, null);
        }

        private void SendState(ulong to)
        {
            Send(_msgState, to, WriteField);
        }

        private static void Send(string name, ulong to, Action<FastBufferWriter> write)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
            {
                return;
            }
            // The writer starts at 8 bytes and may grow to 64, room for the one-byte field or an
            // empty ask when `write` is null.
            using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp, 64))
            {
                write?.Invoke(w);
                nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
            }
        }
    }

    internal sealed class HolidayRunner : MonoBehaviour
    {
        internal Holiday Holiday;
        private float _next;

        // Four times a second, on unscaled time.
        private void Update()
        {
            // Unscaled time keeps polling while the game is paused or the time scale is zero.
            if (Holiday == null || Time.unscaledTime < _next)
            {
                return;
            }
            // `_next` is moved on before the tick, so a tick that throws is retried a quarter
            // second later rather than every frame.
            _next = Time.unscaledTime + 0.25f;
            try
            {
                Holiday.Tick();
            }
            catch (Exception e) { Debug.LogWarning("Holiday tick: " + e.Message); }
        }
    }

    // The menu rows: Christmas mode, then a test date.
    internal static class HolidayMenu
    {
        /// <summary>
        /// Kept out of line so the ModMenu reference is resolved only when this method itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register(string tab, Holiday holiday)
        {
            ModMenu.MenuApi.Choice(tab, "Christmas", ModeNames, i => SetMode(holiday, Modes[i]), true, false, () => NotHosting(holiday), "Auto: 1 Dec to 6 Jan by your date. The host's pick counts for everyone and swaps the decorations now");
            ModMenu.MenuApi.Choice(tab, "Christmas test date", DateNames, i => SetDate(holiday, i), true, false, () => NotHosting(holiday), "testing: the date Auto pretends it is (ChristmasTestDate), for everyone");
        }

        private static string NotHosting(Holiday h) => h.IsClient ? "the host decides" : null;

        // Inside a lobby a change goes out to everyone right away and the row says so; outside one it is saved for
        // the next lobby. Setting the same value raises no change event, so that one decides here.
        private static string SetMode(Holiday h, ChristmasMode mode)
        {
            bool same = h.Mode.Value == mode;
            h.Mode.Value = mode;
            if (same)
            {
                h.Decide("F6 row");
            }
            return Said(h, "Christmas " + mode);
        }

        private static string SetDate(Holiday h, int i)
        {
            // `Dates[i]` and `DateNames[i]` must stay in step; index 0 is the blank that clears
            // the test date.
            bool same = h.TestDate.Value == Dates[i];
            h.TestDate.Value = Dates[i];
            if (same)
            {
                h.Decide("F6 row");
            }
            return Said(h, i == 0 ? "test date cleared" : "test date " + DateNames[i]);
        }

        private static string Said(Holiday h, string what)
        {
            // Outside a lobby IsHost is false too, so the row reports "saved" rather than on or
            // off.
            return h.IsHost ? what + ": " + (h.On ? "on" : "off") + " for everyone (" + h.Why + ")" : what + ": saved; it counts when you host";
        }

        /// <summary>
        /// Must keep the same order as ModeNames, because the row hands back an index into both.
        /// </summary>
        private static readonly ChristmasMode[] Modes = { ChristmasMode.Auto, ChristmasMode.On, ChristmasMode.Off };
        private static readonly string[] ModeNames = { "Auto", "On", "Off" };

        // real date first, then a day inside the season and one outside it.
        private static readonly string[] DateNames = { "real date", "24 Dec", "1 Feb" };
        /// <summary>
        /// Kept in the same order as DateNames. The month-day form makes Season.TryParse supply the
        /// current year.
        /// </summary>
        private static readonly string[] Dates = { "", "12-24", "02-01" };
    }
}
