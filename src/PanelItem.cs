/*
 * Wraps one electrical equipment FamilyInstance and turns its parameters into display strings.
 * Refresh fills each property through ?? chains that try instance parameters by name, then
 * built-in parameters, then "" or "—", and the first non-null value wins. Named, Bip and
 * BipNonEmpty convert a parameter by its storage type and return null so that the chain moves on.
 * The constructor runs Refresh once, and calling Refresh again re-reads the element.
 * GetAllParameters is a separate diagnostic dump.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    /// <summary>
    /// Represents an electrical panel/DB and its computed properties for cable sizing.
    /// </summary>
    public class PanelItem
    {
        public FamilyInstance Instance { get; }

        public string PanelName    { get; private set; }
        public string Level        { get; private set; }
        public string SupplyFrom   { get; private set; }
        public string Location     { get; private set; }
        public string Mains        { get; private set; }
        public string MainsType    { get; private set; }
        public string CbRating     { get; private set; }
        public string ShortCircuit { get; private set; }
        public string Enclosure    { get; private set; }
        public string Mounting     { get; private set; }
        public string Slots        { get; private set; }
        public string Notes        { get; private set; }
        public string Comments     { get; private set; }

        /// <summary>
        /// For example, Level "L1" and PanelName "DB-1" give "[L1]  DB-1", with two spaces after
        /// the bracket.
        /// </summary>
        public string DisplayName => $"[{Level}]  {PanelName}";

        public PanelItem(FamilyInstance fi, Autodesk.Revit.DB.Document doc)
        {
            // Instance must be set before Refresh, because every reader in Refresh queries it.
            Instance = fi;
            Refresh(doc);
        }

        /// <summary>
        /// A named parameter with Integer or Double storage never returns null, so it ends its
        /// chain even at zero: an Integer "Mains" of 0 yields "0", and the built-in mains amps
        /// parameter is never read.
        /// </summary>
        public void Refresh(Autodesk.Revit.DB.Document doc)
        {
            // ── Panel name
            PanelName =
                BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELECTRICAL_EQUIPMENT_NAME)
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.RBS_ELEC_PANEL_NAME)
                ?? Instance.Name;

            // ── Level
            var lvlId = Instance.LevelId;
            // A missing or invalid level id, or an id that is not a Level, gives "—" rather than
            // "".
            Level = (lvlId != null && lvlId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                ? (doc.GetElement(lvlId) as Autodesk.Revit.DB.Level)?.Name ?? "—"
                : "—";

            // ── Supply From (upstream panel/bus name)
            SupplyFrom =
                Named("Supply From")
                ?? Named("Panel Feed")
                ?? Named("Fed From")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.RBS_ELEC_PANEL_PANELFEEDID_PARAM)
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.RBS_ELEC_PANEL_DISTRIBUTIONSYSTEM_PARAM)
                ?? "";

            // ── Mains rating
            Mains =
                Named("Mains")
                ?? Named("Mains Rating")
                ?? Named("Main Breaker Rating")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELEC_PANEL_MAINS_AMPS)
                ?? "";

            MainsType =
                Named("Mains Type")
                ?? Named("Main Breaker Type")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELEC_PANEL_MAINS_TYPE)
                ?? "";

            // ── CB rating
            CbRating =
                Named("CB Rating") ?? Named("CB Rating (A)") ?? Named("Breaker Rating")
                ?? Named("Breaker Size") ?? Named("MCB Rating") ?? "";

            // ── Isc
            ShortCircuit =
                Named("Short Circuit Rating") ?? Named("Short-Circuit Rating")
                ?? Named("Icc") ?? Named("Short Circuit Rating Comments")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELECTRICAL_EQUIPMENT_SHORT_CIRCUIT_RATING)
                ?? "";

            // ── Enclosure
            Enclosure =
                Named("Enclosure Type") ?? Named("Enclosure") ?? Named("Enclosure Rating")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELEC_EQPT_ENCLOSURE_TYPE)
                ?? "";

            // ── Mounting
            Mounting =
                Named("Mounting") ?? Named("Mounting Type") ?? Named("Panel Mounting")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELEC_EQPT_MOUNTING_TYPE)
                ?? "";

            // ── Location / Room
            Location =
                Named("Location") ?? Named("Room") ?? Named("Room Name") ?? "";

            // ── Notes / Schedule Header Notes
            Notes =
                Named("Schedule Header Notes") ?? Named("Header Notes") ?? Named("Panel Notes")
                ?? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ELECTRICAL_EQUIPMENT_SCHEDULE_HEADER_NOTES)
                ?? "";

            // ── Slots — named "Max Number of Single Pole Breakers"
            var slotsParam = Instance.LookupParameter("Max Number of Single Pole Breakers");
            // Only a positive count is shown. A missing parameter or a value of zero or less falls
            // back to the built-in slot count, which gets the same check, and otherwise Slots is
            // "".
            if (slotsParam != null && slotsParam.AsInteger() > 0)
                Slots = slotsParam.AsInteger().ToString();
            else
            {
                // Fallback: explicit slot count BIP
                var slotsBip = Instance.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_ELEC_SLOT_COUNT_PARAM);
                Slots = (slotsBip != null && slotsBip.AsInteger() > 0)
                    ? slotsBip.AsInteger().ToString()
                    : "";
            }

            // ── Comments
            Comments =
                BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) ?? "";
        }

        // ── BIP reader
        private string? Bip(Autodesk.Revit.DB.BuiltInParameter bip)
        {
            // A parameter the element lacks yields null, which lets the fallback chains continue.
            var p = Instance.get_Parameter(bip);
            if (p == null) return null;
            // An unset String comes back as "", so callers chain through BipNonEmpty. A Double is
            // the raw AsDouble value in Revit internal units, rounded to one decimal and formatted
            // in the current culture, so 12.36 becomes "12.4". ElementId and other storage types
            // give null.
            return p.StorageType switch
            {
                Autodesk.Revit.DB.StorageType.String  => p.AsString() ?? "",
                Autodesk.Revit.DB.StorageType.Integer => p.AsInteger().ToString(),
                Autodesk.Revit.DB.StorageType.Double  => Math.Round(p.AsDouble(), 1).ToString(),
                _ => null
            };
        }

        // ── BIP reader, returns null if empty string (so fallbacks fire)
        private string? BipNonEmpty(Autodesk.Revit.DB.BuiltInParameter bip)
        {
            var v = Bip(bip);
            // Both null and "" become null, because ?? only skips null and an empty string would
            // otherwise end a chain.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        // ── Named param reader (returns null if not found or empty)
        private string? Named(string name)
        {
            var p = Instance.LookupParameter(name);
            if (p == null) return null;
            // Unlike Bip, this maps an empty or null string to null itself, while numbers are
            // formatted as in Bip.
            return p.StorageType switch
            {
                Autodesk.Revit.DB.StorageType.String  => p.AsString() is { Length: > 0 } s ? s : null,
                Autodesk.Revit.DB.StorageType.Integer => p.AsInteger().ToString(),
                Autodesk.Revit.DB.StorageType.Double  => Math.Round(p.AsDouble(), 1).ToString(),
                _ => null
            };
        }

        // ── Diagnostic helper — lists all parameters on the element with value
        public List<(string Group, string Name, string Value, string Type)> GetAllParameters()
        {
            var results = new List<(string, string, string, string)>();
            foreach (Autodesk.Revit.DB.Parameter p in Instance.Parameters)
            {
                string val, type, group, name;
                type = p.StorageType.ToString();
                // Only the value read is wrapped, so a parameter whose read throws is still listed
                // with "(error)" and the dump carries on.
                try
                {
                    switch (p.StorageType)
                    {
                        case Autodesk.Revit.DB.StorageType.String:  val = p.AsString() ?? "(empty)"; break;
                        case Autodesk.Revit.DB.StorageType.Integer: val = p.AsInteger().ToString(); break;
                        // Four decimals here, against one in the display readers, so the dump
                        // shows internal values in more detail.
                        case Autodesk.Revit.DB.StorageType.Double:  val = Math.Round(p.AsDouble(), 4).ToString(); break;
                        case Autodesk.Revit.DB.StorageType.ElementId:
                            var eid = p.AsElementId();
                            val = eid != null ? eid.Value.ToString() : "null";
                            break;
                        default: val = "—"; break;
                    }
                }
                catch { val = "(error)"; }

                // The group is the group's type id string, or "—" when the definition or its group
                // is absent.
                group = p.Definition?.GetGroupTypeId()?.TypeId ?? "—";
                name  = p.Definition?.Name ?? "(unnamed)";
                results.Add((group, name, val, type));
            }
            // Results are sorted by group id and then by name, so each group's parameters appear
            // together.
            return results.OrderBy(r => r.Item1).ThenBy(r => r.Item2).ToList();
        }
    }
}
