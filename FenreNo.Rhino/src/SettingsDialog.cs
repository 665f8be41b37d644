/*
 * Shows a modal settings window whose result is a ToolAction telling the caller what to run next,
 * and copies the user's choices into the LayoutSettings it was given. The constructor builds the
 * controls, lays them out, loads the saved settings into them and then applies translated text, in
 * that order. Translatable text is set through refresher lambdas collected in _languageRefreshers,
 * so switching language in the dropdown simply reruns them. Printer presets come from an embedded
 * JSON resource. Picking a preset locks the bed size steppers to the preset's values, while the
 * first Custom entry leaves them editable.
 */
using System;
using System.IO;
using Eto.Forms;

namespace FenreNo.Rhino
{
    /// <summary>
    /// Result of the dialog: Layout is returned only after OnOk accepts the settings, the two
    /// highlight actions come from the pairs tab, and Cancel comes from the close button.
    /// </summary>
    public enum ToolAction
    {
        Cancel,
        Layout,
        HighlightPairs,
        ClearHighlights,
    }

    public class SettingsDialog : Dialog<ToolAction>
    {
        /// <summary>
        /// Key of the first printer entry; stored as PresetId, it means the bed width and height
        /// are the user's own values rather than a preset's.
        /// </summary>
        public const string CustomKey = "__custom__";

        /// <summary>
        /// Loaded once in the constructor; their order matches the printer dropdown after its
        /// Custom entry, so dropdown index i holds _presets[i - 1].
        /// </summary>
        private readonly System.Collections.Generic.List<RalnoRix.Core.PrinterPreset> _presets;
        private DropDown _languageDd;
        /// <summary>
        /// True while ApplyLanguage resets the language dropdown, so the resulting
        /// SelectedIndexChanged does not call SetLanguage again.
        /// </summary>
        private bool _updatingLanguage;
        private DropDown _printerDd;
        private NumericStepper _bedW, _bedH, _spacing, _margin, _labelHeight;
        private ComboBox _nowScale, _goalScale;
        private CheckBox _allowRotation, _addLabels, _labelsAsSurfaces;
        /// <summary>
        /// Offered in both scale combo boxes; the user may still type any other positive number,
        /// which ParseScale accepts.
        /// </summary>
        private static readonly double[] ScaleChoices = new double[] { 1, 10, 30, 50, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 1500, 2000 };

        public LayoutSettings Settings { get; }

        /// <summary>
        /// One lambda per translated text, registered through BindText or directly; ApplyLanguage
        /// runs them all in registration order.
        /// </summary>
        private readonly System.Collections.Generic.List<Action> _languageRefreshers = new System.Collections.Generic.List<Action>();

        public SettingsDialog(LayoutSettings settings)
        {
            // A null argument gets default settings, so OnOk always has an object to write into.
            Settings = settings ?? new LayoutSettings();
            _presets = LoadPresets();
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "";
            Title = "FenreNo v" + version;
            Padding = new Eto.Drawing.Padding(12);
            Resizable = false;
            // The order matters. The controls must exist before the layout places them, and
            // ApplySettings needs the printer items. ApplyLanguage comes last because the first
            // two steps register every text refresher.
            BuildControls();
            Content = BuildLayout();
            ApplySettings();
            ApplyLanguage();
        }

        private static System.Collections.Generic.List<RalnoRix.Core.PrinterPreset> LoadPresets()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Enumerable.First throws when no resource name ends in the presets file name, so the
            // dialog cannot be built without that embedded resource.
            var name = System.Linq.Enumerable.First(asm.GetManifestResourceNames(),
                n => n.EndsWith("printer_beds.json", StringComparison.OrdinalIgnoreCase));
            using var stream = asm.GetManifestResourceStream(name);
            using var reader = new System.IO.StreamReader(stream);
            return RalnoRix.Core.Presets.Parse(reader.ReadToEnd());
        }

        private static Eto.Drawing.Bitmap LoadLogo()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            var name = System.Linq.Enumerable.FirstOrDefault(asm.GetManifestResourceNames(),
                n => n.EndsWith("fentenoStudio.png", StringComparison.OrdinalIgnoreCase));
            // No matching resource yields null, and BuildLayout then builds the header without an
            // image.
            if (name == null) return null;
            using var stream = asm.GetManifestResourceStream(name);
            return new Eto.Drawing.Bitmap(stream);
        }

        private void BuildControls()
        {
            _languageDd = new DropDown();
            foreach (var option in AppLocale.LanguageOptions)
                _languageDd.Items.Add(new ListItem { Key = option.Code, Text = option.Label });
            // Preselects the active language before the change handler is attached, so this
            // assignment does not trigger SetLanguage.
            for (int i = 0; i < _languageDd.Items.Count; i++)
            {
                if (_languageDd.Items[i].Key == AppLocale.CurrentCode)
                {
                    _languageDd.SelectedIndex = i;
                    break;
                }
            }
            _languageDd.SelectedIndexChanged += (_, __) =>
            {
                if (_updatingLanguage) return;
                // An empty key, meaning no selection, is ignored rather than passed to
                // SetLanguage.
                if (string.IsNullOrWhiteSpace(_languageDd.SelectedKey)) return;
                AppLocale.SetLanguage(_languageDd.SelectedKey);
                ApplyLanguage();
            };

            _printerDd = new DropDown();
            // The Custom entry is always index 0; its text is refreshed with the rest on a
            // language change.
            _printerDd.Items.Add(new ListItem { Text = AppLocale.T("printer.custom"), Key = CustomKey });
            foreach (var p in _presets)
                _printerDd.Items.Add(new ListItem { Text = p.DisplayLabel, Key = p.Id });
            // Set before the handler is attached, so OnPrinterChanged does not run yet;
            // ApplySettings calls it once values are loaded.
            _printerDd.SelectedIndex = 0;
            _printerDd.SelectedIndexChanged += (_, __) => OnPrinterChanged();

            // Local factory for numeric fields that sets the initial value, the shown decimal
            // places and the allowed range; bed size, for example, starts at 230 within 10 to 2000
            // with one decimal.
            NumericStepper Stepper(double value, int decimals, double min, double max) =>
                new NumericStepper { Value = value, DecimalPlaces = decimals, MinValue = min, MaxValue = max };

            _bedW = Stepper(230, 1, 10, 2000);
            _bedH = Stepper(230, 1, 10, 2000);
            _spacing = Stepper(2, 2, 0, 100);
            _margin = Stepper(0, 2, 0, 100);
            _labelHeight = Stepper(3.9, 1, 0.1, 100);

            _nowScale = new ComboBox();
            _goalScale = new ComboBox();
            foreach (var c in ScaleChoices)
            {
                _nowScale.Items.Add(new ListItem { Text = c.ToString("g") });
                _goalScale.Items.Add(new ListItem { Text = c.ToString("g") });
            }
            // Both scales start at 1 until ApplySettings loads the saved values.
            _nowScale.Text = "1";
            _goalScale.Text = "1";

            _allowRotation = new CheckBox { Checked = true };
            _addLabels = new CheckBox { Checked = true };
            _labelsAsSurfaces = new CheckBox { Checked = false };

            // The checkboxes carry their own captions, so their text is bound directly instead of
            // through a separate label.
            BindText("field.allow_rotation", value => _allowRotation.Text = value);
            BindText("field.add_labels", value => _addLabels.Text = value);
            BindText("field.labels_as_surfaces", value => _labelsAsSurfaces.Text = value);
            _languageRefreshers.Add(() => _printerDd.Items[0].Text = AppLocale.T("printer.custom"));
        }

        private Eto.Forms.Control BuildLayout()
        {
            var root = new DynamicLayout { Spacing = new Eto.Drawing.Size(8, 8) };
            var header = new DynamicLayout { Spacing = new Eto.Drawing.Size(10, 0) };
            var titleColumn = new DynamicLayout();
            titleColumn.AddRow(new Label
            {
                Text = "FenreNo",
                Font = new Eto.Drawing.Font("Segoe UI", 14f, Eto.Drawing.FontStyle.Bold),
            });
            var subtitle = new Label();
            BindText("dialog.subtitle", value => subtitle.Text = value);
            titleColumn.AddRow(subtitle);
            // A missing logo only drops the image column; the title column then starts the header
            // row.
            var logo = LoadLogo();
            if (logo != null)
            {
                var image = new ImageView { Image = logo };
                image.Size = new Eto.Drawing.Size(48, 48);
                header.AddRow(image, titleColumn, null);
            }
            else
            {
                header.AddRow(titleColumn, null);
            }
            root.AddRow(header);
            var languageLabel = new Label { VerticalAlignment = VerticalAlignment.Top };
            BindText("language.label", value => languageLabel.Text = value);
            var languageRow = new DynamicLayout { Spacing = new Eto.Drawing.Size(8, 0) };
            languageRow.AddRow(null, languageLabel, _languageDd);
            root.AddRow(languageRow);

            var tabs = new TabControl();

            var layoutPage = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(4),
                Spacing = new Eto.Drawing.Size(8, 8),
            };
            var printerLabel = new Label();
            var bedWidthLabel = new Label();
            var bedHeightLabel = new Label();
            BindText("field.printer", value => printerLabel.Text = value + ":");
            BindText("field.bed_width", value => bedWidthLabel.Text = value + ":");
            BindText("field.bed_height", value => bedHeightLabel.Text = value + ":");
            // Groups are created with an empty title that the following BindText fills in when
            // ApplyLanguage runs.
            var printerGroup = CreateGroup("", new (Control, Control)[]
            {
                (printerLabel, _printerDd),
                (bedWidthLabel, _bedW),
                (bedHeightLabel, _bedH),
            });
            BindText("group.printer", value => printerGroup.Text = value);
            layoutPage.AddRow(printerGroup);

            var spacingLabel = new Label();
            var marginLabel = new Label();
            BindText("field.spacing", value => spacingLabel.Text = value + ":");
            BindText("field.margin", value => marginLabel.Text = value + ":");
            var layoutOptionsGroup = CreateGroup("", new (Control, Control)[]
            {
                (spacingLabel, _spacing),
                (marginLabel, _margin),
                (_allowRotation, null),
            });
            BindText("group.layout_options", value => layoutOptionsGroup.Text = value);
            layoutPage.AddRow(layoutOptionsGroup);

            var currentScaleLabel = new Label();
            var printScaleLabel = new Label();
            BindText("field.current_scale", value => currentScaleLabel.Text = value);
            BindText("field.print_scale", value => printScaleLabel.Text = value);
            var scaleGroup = CreateGroup("", new (Control, Control)[]
            {
                (currentScaleLabel, _nowScale),
                (printScaleLabel, _goalScale),
            });
            BindText("group.scale", value => scaleGroup.Text = value);
            layoutPage.AddRow(scaleGroup);

            var labelHeightLabel = new Label();
            BindText("field.label_height", value => labelHeightLabel.Text = value + ":");
            var labelsGroup = CreateGroup("", new (Control, Control)[]
            {
                (_addLabels, null),
                (labelHeightLabel, _labelHeight),
                (_labelsAsSurfaces, null),
            });
            BindText("group.labels", value => labelsGroup.Text = value);
            layoutPage.AddRow(labelsGroup);

            var layoutBtn = new Button();
            BindText("action.run_layout", value => layoutBtn.Text = value);
            // Runs OnOk instead of closing directly, so invalid input keeps the dialog open.
            layoutBtn.Click += (_, __) => OnOk();
            var layoutBtnRow = new DynamicLayout();
            layoutBtnRow.AddRow(null, layoutBtn);
            layoutPage.AddRow(layoutBtnRow);

            var pairsPage = new DynamicLayout
            {
                Padding = new Eto.Drawing.Padding(12),
                Spacing = new Eto.Drawing.Size(10, 10),
            };
            var pairHelp = new Label();
            _languageRefreshers.Add(() => pairHelp.Text = AppLocale.T("pairs.help_line1") + "\n" + AppLocale.T("pairs.help_line2"));
            pairsPage.AddRow(pairHelp);
            var highlightBtn = new Button();
            BindText("action.highlight_pairs", value => highlightBtn.Text = value);
            // The pair buttons close right away without OnOk, so edits on the layout tab are not
            // copied into Settings.
            highlightBtn.Click += (_, __) => Close(ToolAction.HighlightPairs);
            var clearBtn = new Button();
            BindText("action.clear_highlights", value => clearBtn.Text = value);
            clearBtn.Click += (_, __) => Close(ToolAction.ClearHighlights);
            pairsPage.AddRow(highlightBtn);
            pairsPage.AddRow(clearBtn);
            pairsPage.AddRow(null);

            var layoutTabPage = new TabPage { Content = layoutPage };
            var pairsTabPage = new TabPage { Content = pairsPage };
            BindText("tab.layout", value => layoutTabPage.Text = value);
            BindText("tab.pairs", value => pairsTabPage.Text = value);
            tabs.Pages.Add(layoutTabPage);
            tabs.Pages.Add(pairsTabPage);

            root.AddRow(tabs);

            var closeBtn = new Button();
            BindText("action.close", value => closeBtn.Text = value);
            closeBtn.Click += (_, __) => Close(ToolAction.Cancel);
            // As Eto's AbortButton it is also triggered by Escape, which likewise returns Cancel.
            AbortButton = closeBtn;
            var rootBtnRow = new DynamicLayout();
            rootBtnRow.AddRow(null, closeBtn);
            root.AddRow(rootBtnRow);

            var footerLabel = new Label
            {
                TextColor = Eto.Drawing.Color.FromArgb(128, 128, 128, 255),
                Font = new Eto.Drawing.Font("Segoe UI", 8f),
            };
            var footerLink = new LinkButton { Text = "studio.example" };
            // The footer text keeps a fixed prefix and separator around the translated phrase; the
            // link next to it opens Branding.StudioUrl.
            BindText("footer.created_by", value => footerLabel.Text = "© fentenoStudio · " + value + " ·");
            footerLink.Click += (_, __) => OpenStudioWebsite();
            var footerRow = new DynamicLayout { Spacing = new Eto.Drawing.Size(4, 0) };
            footerRow.AddRow(footerLabel, footerLink, null);
            root.AddRow(footerRow);

            return root;
        }

        /// <summary>
        /// Each tuple becomes one row of label and control; a null second control, used for
        /// checkboxes, leaves that cell empty. The title may be empty and set later.
        /// </summary>
        internal static Eto.Forms.GroupBox CreateGroup(string title, params (Eto.Forms.Control, Eto.Forms.Control)[] rows)
        {
            var layout = new DynamicLayout { Spacing = new Eto.Drawing.Size(6, 6) };
            foreach (var (label, ctrl) in rows)
                layout.AddRow(label, ctrl);
            return new GroupBox
            {
                Text = title,
                Padding = new Eto.Drawing.Padding(8),
                Content = layout,
            };
        }

        private void BindText(string key, Action<string> apply)
        {
            // Stores the lookup, not its result, so each call to ApplyLanguage reads the key again
            // in the current language.
            _languageRefreshers.Add(() => apply(AppLocale.T(key)));
        }

        private void ApplyLanguage()
        {
            // The flag is cleared in finally, so an exception from a refresher cannot leave
            // language changes ignored for good.
            _updatingLanguage = true;
            try
            {
                foreach (var refresh in _languageRefreshers)
                    refresh();
                // Re-selects the item matching AppLocale.CurrentCode after refreshing; without the
                // flag this assignment would re-enter the change handler and call SetLanguage
                // again.
                for (int i = 0; i < _languageDd.Items.Count; i++)
                {
                    if (_languageDd.Items[i].Key == AppLocale.CurrentCode)
                    {
                        _languageDd.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                _updatingLanguage = false;
            }
        }

        private static void OpenStudioWebsite()
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler, since it is
                // not an executable file name.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Branding.StudioUrl,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                // A failure is only reported on the Rhino command line, filling the url and detail
                // placeholders.
                global::Rhino.RhinoApp.WriteLine(AppLocale.F("error.open_url", ("url", Branding.StudioUrl), ("detail", ex.Message)));
            }
        }

        private void ApplySettings()
        {
            var s = Settings;
            // PresetId==CustomKey만 선택 스킵 — 초기 SelectedIndex는 첫 항목(Custom) 그대로 유지
            if (s.PresetId != CustomKey)
            {
                // An unknown PresetId matches nothing and also leaves Custom selected.
                for (int i = 0; i < _printerDd.Items.Count; i++)
                {
                    if (_printerDd.Items[i].Key == s.PresetId)
                    {
                        // Changing the index fires OnPrinterChanged, which already writes the
                        // preset's bed size.
                        _printerDd.SelectedIndex = i;
                        break;
                    }
                }
            }
            // For a preset, these saved bed sizes are replaced again by the OnPrinterChanged call
            // below; only Custom keeps them.
            _bedW.Value = s.BedWidth;
            _bedH.Value = s.BedHeight;
            _spacing.Value = s.Spacing;
            _margin.Value = s.Margin;
            _nowScale.Text = s.NowScale.ToString("g");
            _goalScale.Text = s.GoalScale.ToString("g");
            _allowRotation.Checked = s.AllowRotation;
            _addLabels.Checked = s.AddLabels;
            _labelHeight.Value = s.LabelHeight;
            _labelsAsSurfaces.Checked = s.LabelsAsSurfaces;
            // Needed even when the index did not change, to set the steppers' Enabled state for
            // the loaded selection.
            OnPrinterChanged();
        }

        private void OnPrinterChanged()
        {
            var key = _printerDd.SelectedKey;
            // No selection counts as Custom, leaving the bed steppers editable.
            bool custom = key == null || key == CustomKey;
            _bedW.Enabled = custom;
            _bedH.Enabled = custom;
            if (!custom && key != null)
            {
                var preset = RalnoRix.Core.Presets.FindById(_presets, key);
                // If the id is not found, the steppers stay disabled but keep their previous
                // values.
                if (preset != null)
                {
                    _bedW.Value = preset.BedX;
                    _bedH.Value = preset.BedY;
                }
            }
        }

        private double ParseScale(ComboBox combo, double fallback)
        {
            // Parses with the current culture, like the "g" formatting used to fill the boxes.
            // Text that doesn't parse, zero and negative numbers all give the fallback, so "abc"
            // or "-5" yield 1.
            if (double.TryParse(combo.Text, out double v) && v > 0) return v;
            return fallback;
        }

        private void OnOk()
        {
            var s = Settings;
            // A null key, meaning no selection, is saved as Custom.
            s.PresetId = _printerDd.SelectedKey ?? CustomKey;
            s.BedWidth = _bedW.Value;
            s.BedHeight = _bedH.Value;
            s.Spacing = _spacing.Value;
            s.Margin = _margin.Value;
            // Margins on both sides must leave room on the shorter bed edge. A 230 x 200 bed with
            // margin 100 gives 200 >= 200 and is rejected, while margin 99.9 gives 199.8 and
            // passes. On rejection the dialog stays open, and the values above are already written
            // into Settings.
            if (2 * s.Margin >= Math.Min(s.BedWidth, s.BedHeight))
            {
                global::Rhino.RhinoApp.WriteLine(AppLocale.T("error.invalid_settings"));
                return;
            }
            s.NowScale = ParseScale(_nowScale, 1);
            s.GoalScale = ParseScale(_goalScale, 1);
            // CheckBox.Checked is nullable for the three-state case; an undetermined box counts as
            // unchecked.
            s.AllowRotation = _allowRotation.Checked ?? false;
            s.AddLabels = _addLabels.Checked ?? false;
            s.LabelHeight = _labelHeight.Value;
            s.LabelsAsSurfaces = _labelsAsSurfaces.Checked ?? false;
            Close(ToolAction.Layout);
        }
    }
}
