// Stand-in for the Eto platform that Rhino supplies (no Eto platform package is served): every Eto
// handler is a proxy that keeps its property values, and a modal dialog is shown and answered on
// the console. Not the product.
using System.Globalization;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace RhinoHost;

internal sealed class ConsolePlatform : Platform
{
    public override string ID => "console";

    public ConsolePlatform()
    {
        foreach (var type in typeof(Widget).Assembly.GetExportedTypes().Where(t => t.IsInterface && t.Name == "IHandler"))
            Add(type, () => DispatchProxy.Create(type, typeof(HandlerProxy)));
    }
}

/// <summary>
/// Keeps every property value set on it; setting X raises the widget's OnXChanged, as a real
/// platform does. Enabled and Visible read true until set.
/// </summary>
public class HandlerProxy : DispatchProxy
{
    private readonly Dictionary<string, object?> _values = new();
    private bool _closed;

    private Widget? Widget => _values.GetValueOrDefault("Widget") as Widget;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        if (name.StartsWith("set_") && args!.Length == 1)
        {
            _values[name[4..]] = args[0];
            Widget?.GetType().GetMethod("On" + name[4..] + "Changed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, new[] { typeof(EventArgs) })
                ?.Invoke(Widget, new object[] { EventArgs.Empty });
            return null;
        }
        if (name.StartsWith("get_") && args!.Length == 0)
        {
            // Unlike a native Eto handler, which reports its control's real state, this proxy
            // returns only what was set on it; an unset property other than Enabled and Visible
            // falls through to the default value at the end.
            if (_values.TryGetValue(name[4..], out var value)) return value;
            if (name is "get_Enabled" or "get_Visible") return true;
        }
        if (name == "Close") _closed = true;
        if (name == "ShowModal" && Widget is Dialog dialog)
            ConsoleDialog.Run(dialog, () => _closed);
        // Every other handler call does nothing here and yields the default of its value type or
        // null, where a real Eto platform carries the call out on a native control.
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}

/// <summary>
/// Prints the dialog's controls numbered, then reads lines until it closes: "N" clicks button or
/// link N, "N=value" sets a stepper, combo box, check box or drop-down. End of input closes it.
/// </summary>
internal static class ConsoleDialog
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    internal static void Run(Dialog dialog, Func<bool> closed)
    {
        while (!closed())
        {
            var controls = Print(dialog);
            var line = Rhino.RhinoApp.ReadLine("Dialog (N clicks, N=value sets)");
            if (line is null) return;
            var parts = line.Split('=', 2);
            if (!int.TryParse(parts[0].Trim(), out var number) || number < 1 || number > controls.Count)
            {
                Console.WriteLine("No control numbered " + parts[0].Trim());
                continue;
            }
            if (!Apply(controls[number - 1], parts.Length == 2 ? parts[1].Trim() : null))
                Console.WriteLine("Control " + number + " does not take that");
        }
    }

    private static bool Apply(Control control, string? value)
    {
        if (!control.Enabled) return false;
        switch (control, value)
        {
            case (Button or LinkButton, null):
                control.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(EventArgs) })!
                    .Invoke(control, new object[] { EventArgs.Empty });
                return true;
            case (NumericStepper stepper, not null) when double.TryParse(value, Invariant, out var number):
                stepper.Value = Math.Clamp(number, stepper.MinValue, stepper.MaxValue);
                return true;
            case (ComboBox combo, not null):
                combo.Text = value;
                return true;
            case (CheckBox check, not null) when bool.TryParse(value, out var isChecked):
                check.Checked = isChecked;
                return true;
            case (DropDown dropDown, not null):
                var items = dropDown.Items.ToList();
                var index = int.TryParse(value, out var i) ? i : items.FindIndex(item => item.Key == value || item.Text == value);
                if (index < 0 || index >= items.Count) return false;
                dropDown.SelectedIndex = index;
                return true;
            default:
                return false;
        }
    }

    private static List<Control> Print(Dialog dialog)
    {
        Console.WriteLine("== " + dialog.Title + " ==");
        var controls = new List<Control>();
        foreach (var control in dialog.Children)
        {
            var text = control switch
            {
                ComboBox combo => $"combo box \"{combo.Text}\"",
                DropDown dropDown => "drop-down " + string.Join(" | ", dropDown.Items.Select((item, i) =>
                    i + ":" + item.Text + (i == dropDown.SelectedIndex ? " *" : ""))),
                NumericStepper stepper => "stepper " + stepper.Value.ToString(Invariant) + (stepper.Enabled ? "" : " (locked)"),
                CheckBox check => $"check box [{(check.Checked == true ? "x" : " ")}] {check.Text}",
                LinkButton link => $"link \"{link.Text}\"",
                Button button => $"button \"{button.Text}\"",
                Label label => $"label \"{label.Text}\"",
                GroupBox group => $"group \"{group.Text}\"",
                TabPage page => $"tab \"{page.Text}\"",
                _ => null,
            };
            if (text is null) continue;
            controls.Add(control);
            Console.WriteLine($"{controls.Count,3}. {text}");
        }
        return controls;
    }
}
