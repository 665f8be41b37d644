/*
 * Defines the Rhino plugin, which stores itself in a static Instance when constructed and asks to
 * load at Rhino startup, plus LayoutSettings, the mutable set of packing, scale and label options
 * used by the layout command.
 */
using Rhino.PlugIns;
using Rhino.UI;

namespace FenreNo.Rhino;

/// <summary>
/// Plugin de FenreNo para Rhino.
/// </summary>
public class FenreNoPlugin : PlugIn
{
    public FenreNoPlugin()
    {
        Instance = this;
    }

    public static FenreNoPlugin? Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
}

/// <summary>Ajustes del empaquetado.</summary>
public sealed class LayoutSettings
{
    public double Margin = 0.0;
    public bool LabelsAsSurfaces = false;
    public string PresetId = "__custom__";
    public double BedWidth = 230.0;
    public double BedHeight = 230.0;
    public double Spacing = 2.0;
    /// <summary>
    /// NowScale and GoalScale only reach the layout through RalnoRix.Core.Layout.ScaleFactor in
    /// LayoutCommand.
    /// </summary>
    public double NowScale = 1.0;
    public double GoalScale = 1.0;
    public bool AllowRotation = true;
    public bool AddLabels = true;
    public double LabelHeight = 3.9;
}
