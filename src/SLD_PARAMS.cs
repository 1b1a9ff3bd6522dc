/*
 * Holds plain data records: a parameter definition with its target categories, and a per-panel row
 * with a selection flag.
 */
namespace DRABEBEX;

internal class SldParamDef
{
    public readonly string Name, Guid, Desc, Example;
    /// <summary>
    /// It starts equal to Name but is the only writable field, so it can diverge later.
    /// </summary>
    public string DefaultName;
    public readonly bool Equip, Circuit;
    public readonly bool YesNo;
    public SldParamDef(string name, string guid, string desc, string example, bool equip, bool circuit, bool yesNo = false)
    { Name = name; DefaultName = name; Guid = guid; Desc = desc; Example = example; Equip = equip; Circuit = circuit; YesNo = yesNo; }
    /// <summary>
    /// Equip with Circuit gives both categories; Equip alone gives Equipment; anything else gives
    /// Circuits.
    /// </summary>
    public string Where => Equip && Circuit ? "Electrical Equipment + Electrical Circuits"
                        : Equip             ? "Electrical Equipment" : "Electrical Circuits";
}

sealed class SldPanelInfo
{
    public string Uid = "", Name = "", Level = "", FedFrom = "";
    public int Circuits;
    public bool Checked;
}
