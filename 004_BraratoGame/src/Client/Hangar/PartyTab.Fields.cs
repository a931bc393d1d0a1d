using System.Collections.Generic;
using System.Text.Json.Nodes;
using Brarato.Game.Client.UI;
using Godot;

namespace Brarato.Game.Client.Hangar
{
    /// <summary>
    /// Party &amp; deploy – the lobby.
    ///
    /// A party is optional: solo play keeps the ticket-based queue, so one
    /// flow serves both.
    /// </summary>
    public partial class PartyTab : HangarTab
    {
        /// <summary>Ammo rows: type → (loaded, capacity).</summary>
        private readonly Dictionary<string, (int Loaded, int Capacity)> _ammo = new();
        private readonly HashSet<string> _ammoGap = new();

        // ── team tier ──
        private string _mode = "Solo";
        private readonly Dictionary<string, string> _slotErrors = new();
        private readonly List<Button> _modeButtons = new();
        // ── party slot cards (4 cards) ──
        private readonly Lobby.SlotCard[] _cards = new Lobby.SlotCard[4];
        private string _slotsSig = string.Empty;
        private readonly List<Lobby.RaidCard> _raidCards = new();
        private string _raidId = "";
        private readonly List<Button> _stationButtons = new();
        private string _station = "Gunner";
        /// <summary>
        /// Starts empty rather than null, like the social lists below.
        /// </summary>
        private JsonArray _seatGrants = new();
        private string _partySig = string.Empty;
        // ── validation launch gate ──
        private string _validationSig = string.Empty;
        private double _validationDue = 0.2;       // first check quickly after the tab opens
        private double _heartbeatT = 999;
        /// <summary>
        /// Not readonly and started empty, so each list can be swapped out whole, and reads before
        /// any data arrive see no entries rather than null.
        /// </summary>
        private JsonArray _friends = new();
        private JsonArray _invites = new();
        private JsonArray _presence = new();
        private JsonArray _searchHits = new();
        private double _searchDue = -1;
        private string _searchedFor = string.Empty;
        private string _socialSig = "-";
        private Color _dockMsgColor = UiTheme.TextDim;
    }
}
