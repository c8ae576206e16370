using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>The host's economy counters for one world session, with rates per hour of playtime.</summary>
    public sealed class SessionTally
    {
        public int WfBites, ShinyBites, NativeBites, TntWf, WfLanded, NativeLanded;
        public int WfSold, NativeSold, OtherSold, Deposits, Upgrades, TankDeaths, AttacksWon, AttacksLost, FoodItems;
        /// <summary>WEBFISHING bites by quality.</summary>
        public int[] WfQualities = new int[QualityInfo.Count];
        public long WfIncome, NativeIncome, OtherIncome, DepositedValue, FoodValue, TankPaid, UpgradeSpent;

        private double _first = double.NaN, _last = double.NaN, _tray = double.NaN, _trayIncome;

        /// <summary>Playtime at each event; the first and last give the session's length.</summary>
        public void Seen(double playtimeSeconds)
        {
            if (double.IsNaN(_first)) _first = playtimeSeconds;
            _last = playtimeSeconds;
        }

        /// <summary>A tray snapshot. Only rises count as income, as a collect takes coins out.</summary>
        public void Tray(double trayCoins)
        {
            if (trayCoins > _tray) _trayIncome += trayCoins - _tray;
            _tray = trayCoins;
        }

        public string Report()
        {
            double hours = (_last - _first) / 3600d;
            string Rate(double v) => hours > 0 ? $" ({v / hours:0}/h)" : "";
            return $"session: {(hours > 0 ? hours * 60d : 0d):0} min of playtime\n"
                + $"bites: {WfBites} WEBFISHING ({ShinyBites} shiny, {TntWf} by TNT; by quality {string.Join("/", WfQualities)}), {NativeBites} native\n"
                + $"landed: {WfLanded} WEBFISHING, {NativeLanded} native\n"
                + $"sold: {WfSold} WEBFISHING for {WfIncome}{Rate(WfIncome)}, {NativeSold} native for {NativeIncome}{Rate(NativeIncome)}, {OtherSold} other for {OtherIncome}\n"
                + $"tank: {Deposits} deposits worth {DepositedValue}, {FoodItems} food worth {FoodValue}, {Upgrades} upgrades for {UpgradeSpent}, "
                + $"tray grew {_trayIncome:0}{Rate(_trayIncome)}, paid out {TankPaid}{Rate(TankPaid)}\n"
                + $"tank events: {TankDeaths} deaths, attacks {AttacksWon} won, {AttacksLost} lost";
        }
    }

    /// <summary>
    /// An append-only ledger, one JSON object a line, flushed line by line so a crash keeps
    /// everything written before it.
    /// </summary>
    public sealed class JsonLinesLog : IDisposable
    {
        private readonly StreamWriter _out;

        public JsonLinesLog(string path)
        {
            Path = path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            _out = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public string Path { get; }

        public void Write(double t, string kind, params (string Key, object Value)[] fields)
        {
            var o = new JObject { ["t"] = t, ["kind"] = kind };
            foreach (var (key, value) in fields) o[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            _out.WriteLine(o.ToString(Formatting.None));
        }

        public void Dispose() => _out.Dispose();
    }
}
