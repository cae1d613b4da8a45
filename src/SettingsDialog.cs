/*
 * Builds a resizable settings window with four tabs that edit values held by StudioSettings:
 * credentials, prompts for the built-in render styles, prompts for the form-finding studios, and
 * user-added custom styles. Each tab builder runs once in the constructor and fills its editors
 * with the settings current at that moment. It keeps those editors in dictionaries or fields so
 * the click handlers can read them back later. Save and reset handlers write through
 * StudioSettings. The custom-styles list is torn down and rebuilt from StudioSettings after every
 * add or delete.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace SelroRo
{
    /// <summary>
    /// Full in-app settings: API keys, per-style render prompts, per-studio
    /// form-finding prompts, and user-defined custom styles. Everything
    /// persists via StudioSettings.
    /// </summary>
    public class SettingsDialog : Dialog
    {
        /// <summary>
        /// Shared palette used by every builder and helper. Background, input, text and accent
        /// colours are defined once here, so changing one recolours every tab.
        /// </summary>
        static readonly Color BgDeep   = Color.FromArgb(12, 12, 16);
        static readonly Color BgInput  = Color.FromArgb(24, 24, 28);
        static readonly Color BravotiaRed   = Color.FromArgb(170, 30, 35);
        static readonly Color Amber    = Color.FromArgb(210, 175, 80);
        static readonly Color Red      = Color.FromArgb(200, 70, 60);
        static readonly Color TextPrim = Color.FromArgb(220, 220, 225);
        static readonly Color TextDim  = Color.FromArgb(120, 120, 130);
        static readonly Color TextMuted= Color.FromArgb(80, 80, 90);
        static readonly Color Border   = Color.FromArgb(45, 45, 55);

        /// <summary>
        /// Keyed by the credential name taken from KeyLabels. The save handler walks this map
        /// instead of KeyLabels, so it saves exactly the text boxes that were created.
        /// </summary>
        readonly Dictionary<string, TextBox> _keyEdits = new Dictionary<string, TextBox>();
        /// <summary>
        /// Keyed by render style name. The reset and save handlers look the editor up by name here
        /// rather than using the local variable.
        /// </summary>
        readonly Dictionary<string, TextArea> _renderEdits = new Dictionary<string, TextArea>();
        readonly Dictionary<string, TextArea> _studioEdits = new Dictionary<string, TextArea>();

        // Custom style tab state
        TextBox _newName;
        /// <summary>
        /// Index 0 is "Render" and index 1 is "Form Finding". AddCustom treats index 1 as Form
        /// Finding and any other index as Render.
        /// </summary>
        DropDown _newTheme;
        TextArea _newPrompt;
        /// <summary>
        /// Assigned in BuildCustomTab just before the first RebuildCustomList call.
        /// RebuildCustomList dereferences it, so calling it before the custom tab is built would
        /// throw.
        /// </summary>
        StackLayout _customList;

        public SettingsDialog()
        {
            Title = "BRAVOTIA Studio — Settings";
            BackgroundColor = BgDeep;
            MinimumSize = new Size(680, 600);
            Size = new Size(720, 640);
            Resizable = true;

            // Centres the dialog on the primary screen's working area using the fixed 720x640
            // size. For a working area at X=0 that is 1920 wide, x = (1920 - 720) / 2 = 600. If
            // the area were only 600 wide, x would be -60, and Math.Max clamps it to 0 so the
            // title bar stays on screen. With no primary screen, the platform's default location
            // is kept.
            var screen = Screen.PrimaryScreen;
            if (screen != null)
            {
                RectangleF area = screen.WorkingArea;
                int x = (int)(area.X + (area.Width - 720f) / 2f);
                int y = (int)(area.Y + (area.Height - 640f) / 2f);
                Location = new Point(Math.Max((int)area.X, x), Math.Max((int)area.Y, y));
            }

            // Every tab is built here, so each editor shows the stored value as it was when the
            // dialog opened.
            TabControl tabs = new TabControl();
            tabs.Pages.Add(new TabPage { Text = "API Keys", Content = BuildKeysTab() });
            tabs.Pages.Add(new TabPage { Text = "Render Prompts", Content = BuildRenderPromptsTab() });
            tabs.Pages.Add(new TabPage { Text = "Form Finding Prompts", Content = BuildStudioPromptsTab() });
            tabs.Pages.Add(new TabPage { Text = "Custom Styles", Content = BuildCustomTab() });

            var close = new Button { Text = "Close", BackgroundColor = Amber,
                                     TextColor = BgDeep };
            close.Click += (s, e) => Close();

            // The tab control's item expands to take all spare height. In the bottom row, the
            // expanding null item pushes Close to the right edge.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Padding = new Padding(10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(tabs, true),
                    new StackLayout { Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(null, true), close } }
                }
            };
        }

        // ---------------- API key tab -----------------
        Control BuildKeysTab()
        {
            // Uses a DynamicLayout, so each AddRow puts the label and text box side by side in
            // aligned columns.
            var panel = new DynamicLayout { Padding = new Padding(10),
                Spacing = new Size(6, 6) };
            panel.Add(Muted("Change a key when you run out of credits. Saved to:\n"
                            + StudioSettings.PathForDisplay()));
            foreach (var kv in StudioSettings.KeyLabels)
            {
                string envName = kv.Item1, label = kv.Item2;
                // Shows the effective credential for each name rather than only a saved one, so
                // the box is pre-filled with whatever value is currently in use.
                var edit = new TextBox { Text = StudioSettings.EffectiveCredential(envName),
                    BackgroundColor = BgInput, TextColor = TextPrim, Width = 420 };
                _keyEdits[envName] = edit;
                panel.AddRow(new Label { Text = label, TextColor = TextPrim,
                                         VerticalAlignment = VerticalAlignment.Center,
                                         Width = 170 }, edit);
            }
            var resetBtn = SmallBtn("Reset to defaults", TextDim);
            // Reset only refills the text boxes with defaults. Nothing is stored until "Save keys"
            // is pressed.
            resetBtn.Click += (s, e) =>
            {
                foreach (var kv in StudioSettings.KeyLabels)
                    _keyEdits[kv.Item1].Text = StudioSettings.DefaultFor(kv.Item1);
            };
            var saveBtn = SmallBtn("Save keys", Amber);
            saveBtn.Click += (s, e) =>
            {
                // Every key is saved with surrounding whitespace trimmed, including keys the user
                // did not change.
                foreach (var kv in _keyEdits)
                    StudioSettings.SaveCredential(kv.Key, kv.Value.Text.Trim());
                MessageBox.Show(this, "API keys saved and applied.",
                    "BRAVOTIA Studio", MessageBoxType.Information);
            };
            // An empty row between the key rows and the buttons separates them visually.
            panel.AddRow((Control[])null);
            // The null entry leaves an empty cell between the two buttons.
            panel.AddRow(resetBtn, null, saveBtn);
            return Scroll(panel);
        }

        // ---------------- Render prompts tab -----------------
        Control BuildRenderPromptsTab()
        {
            var panel = new DynamicLayout { Padding = new Padding(10),
                Spacing = new Size(6, 8) };
            panel.Add(Muted("Edit a built-in render style's prompt. When edited, "
                + "that style is sent through the workflow's custom-prompt slot "
                + "with your text. Style Transfer uses a reference image."));
            // Builds one titled editor with its own reset and save buttons for each built-in
            // render style.
            foreach (string name in StudioSettings.RenderStyles)
            {
                // This style gets no editor, so _renderEdits never has an entry for it.
                if (name == "Style Transfer") continue;  // image-driven, no editable prompt
                var ta = new TextArea { Text = StudioSettings.GetRenderPrompt(name),
                    BackgroundColor = BgInput, TextColor = TextPrim, Height = 80,
                    Wrap = true };
                _renderEdits[name] = ta;
                var resetBtn = SmallBtn("reset", TextDim);
                // The handler captures the loop variable name. Because each foreach iteration has
                // a fresh variable in C#, each button acts on its own style.
                resetBtn.Click += (s, e) =>
                {
                    // Unlike the keys tab, reset here takes effect in storage immediately. The
                    // editor is then refilled with the default text.
                    StudioSettings.ResetRenderPrompt(name);
                    _renderEdits[name].Text = StudioSettings.RenderPromptDefault(name);
                };
                var saveBtn = SmallBtn("save", Amber);
                saveBtn.Click += (s, e) =>
                {
                    // The text is saved as typed, without trimming.
                    StudioSettings.SaveRenderPrompt(name, _renderEdits[name].Text);
                    MessageBox.Show(this, name + " prompt saved.", "BRAVOTIA Studio",
                        MessageBoxType.Information);
                };
                panel.Add(GroupBox(name, ta, resetBtn, saveBtn));
            }
            return Scroll(panel);
        }

        // ---------------- Form finding prompts tab -----------------
        Control BuildStudioPromptsTab()
        {
            var panel = new DynamicLayout { Padding = new Padding(10),
                Spacing = new Size(6, 8) };
            panel.Add(Muted("Edit a studio's prompt. In Render it overrides that "
                + "studio's system prompt; in Form Finding it drives the geometry "
                + "variations."));
            // Mirrors the render tab for every studio, with no names skipped.
            foreach (string name in StudioSettings.Studios)
            {
                var ta = new TextArea { Text = StudioSettings.GetStudioPrompt(name),
                    BackgroundColor = BgInput, TextColor = TextPrim, Height = 80,
                    Wrap = true };
                _studioEdits[name] = ta;
                var resetBtn = SmallBtn("reset", TextDim);
                resetBtn.Click += (s, e) =>
                {
                    // Clears the stored override straight away, then shows the studio's default
                    // prompt in the editor.
                    StudioSettings.ResetStudioPrompt(name);
                    _studioEdits[name].Text = StudioSettings.StudioPromptDefault(name);
                };
                var saveBtn = SmallBtn("save", Amber);
                saveBtn.Click += (s, e) =>
                {
                    // Saves the editor's untrimmed text as this studio's prompt.
                    StudioSettings.SaveStudioPrompt(name, _studioEdits[name].Text);
                    MessageBox.Show(this, name + " prompt saved.", "BRAVOTIA Studio",
                        MessageBoxType.Information);
                };
                panel.Add(GroupBox(name, ta, resetBtn, saveBtn));
            }
            return Scroll(panel);
        }

        // ---------------- Custom styles tab -----------------
        Control BuildCustomTab()
        {
            var panel = new DynamicLayout { Padding = new Padding(10),
                Spacing = new Size(6, 8) };
            panel.Add(Muted("Create a named style with your own prompt. Render styles "
                + "route through the custom-prompt slot; Form Finding styles are sent "
                + "to FLUX. New styles appear in the dropdowns."));

            // These form controls are kept in fields because AddCustom reads and clears them
            // outside this builder.
            _newName = new TextBox { BackgroundColor = BgInput, TextColor = TextPrim };
            _newTheme = new DropDown { BackgroundColor = BgInput, TextColor = TextPrim };
            _newTheme.Items.Add("Render");
            _newTheme.Items.Add("Form Finding");
            // Starts on "Render", so a new style is a render style unless the user switches it.
            _newTheme.SelectedIndex = 0;
            _newPrompt = new TextArea { BackgroundColor = BgInput, TextColor = TextPrim,
                Height = 80, Wrap = true };

            var addBtn = SmallBtn("Add style", Amber);
            addBtn.Click += (s, e) => AddCustom();

            var formLayout = new StackLayout { Orientation = Orientation.Vertical, Spacing = 5,
                Items = {
                    new StackLayoutItem(new StackLayout { Orientation = Orientation.Horizontal,
                        Spacing = 6, VerticalContentAlignment = VerticalAlignment.Center,
                        Items = { new StackLayoutItem(new Label { Text = "Name:",
                            TextColor = TextPrim }), new StackLayoutItem(_newName, true),
                            new StackLayoutItem(new Label { Text = "Theme:",
                            TextColor = TextPrim }), new StackLayoutItem(_newTheme) } }),
                    new StackLayoutItem(_newPrompt),
                    new StackLayoutItem(new StackLayout { Orientation = Orientation.Horizontal,
                        Items = { new StackLayoutItem(null, true), addBtn }})
                }};
            panel.Add(TitledBox("New custom style", formLayout, BravotiaRed));

            _customList = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4 };
            // Fills the saved-styles list once. Later refreshes come from AddCustom and the delete
            // handlers.
            RebuildCustomList();
            panel.Add(TitledBox("Saved custom styles", _customList, Amber));
            return Scroll(panel);
        }

        void AddCustom()
        {
            // A null Text is treated as empty. Whitespace-only input therefore trims to "" and
            // fails the check below.
            string name = (_newName.Text ?? "").Trim();
            string prompt = (_newPrompt.Text ?? "").Trim();
            string theme = _newTheme.SelectedIndex == 1 ? "Form Finding" : "Render";
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(prompt))
            {
                MessageBox.Show(this, "Name and prompt are both required.",
                    "BRAVOTIA Studio", MessageBoxType.Information);
                return;
            }
            // The comparison is exact and case-sensitive against both built-in lists. For example,
            // "style transfer" would not match "Style Transfer". Names are not checked against
            // existing custom styles here, so what happens with a duplicate is up to
            // StudioSettings.
            if (Array.IndexOf(StudioSettings.RenderStyles, name) >= 0
                || Array.IndexOf(StudioSettings.Studios, name) >= 0)
            {
                MessageBox.Show(this, "That name matches a built-in style. Pick another.",
                    "BRAVOTIA Studio", MessageBoxType.Information);
                return;
            }
            // The stored list is chosen by theme. The theme also decides which delete call
            // RebuildCustomList wires up.
            if (theme == "Render")
                StudioSettings.AddCustomRenderStyle(name, prompt);
            else
                StudioSettings.AddCustomFormStudio(name, prompt);
            // The inputs are cleared only after a successful add. The theme selection is left as
            // it was.
            _newName.Text = "";
            _newPrompt.Text = "";
            RebuildCustomList();
            MessageBox.Show(this, "Added '" + name + "' to " + theme + " styles.",
                "BRAVOTIA Studio", MessageBoxType.Information);
        }

        void RebuildCustomList()
        {
            _customList.Items.Clear();
            // Render entries are added first and Form Finding entries after, which sets the
            // display order. Each tuple holds section, name and prompt.
            var entries = new List<Tuple<string, string, string>>();  // section, name, prompt
            foreach (var kv in StudioSettings.CustomRenderStyles())
                entries.Add(Tuple.Create("Render", kv.Key, kv.Value));
            foreach (var kv in StudioSettings.CustomFormStudios())
                entries.Add(Tuple.Create("Form Finding", kv.Key, kv.Value));
            // With no custom styles, a placeholder label takes the list's place, so the box is
            // never blank.
            if (entries.Count == 0)
            {
                _customList.Items.Add(new Label { Text = "(none yet)", TextColor = TextMuted });
                return;
            }
            foreach (var e in entries)
            {
                // These values are copied into locals so each delete handler keeps its own section
                // and name.
                string section = e.Item1, name = e.Item2, prompt = e.Item3;
                var delBtn = SmallBtn("delete", Red);
                // Deletes immediately, with no confirmation. It then rebuilds the whole list,
                // which also removes the row holding this button.
                delBtn.Click += (s, ev) =>
                {
                    if (section == "Render") StudioSettings.DeleteCustomRenderStyle(name);
                    else StudioSettings.DeleteCustomFormStudio(name);
                    RebuildCustomList();
                };
                // The label expands to fill the row and pushes the delete button to the right. The
                // full prompt appears only as a tooltip.
                var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = {
                        new StackLayoutItem(new Label { Text = "[" + section + "]  " + name,
                            Font = new Font("Consolas", 8, FontStyle.Bold), TextColor = TextPrim,
                            ToolTip = prompt },
                            true),
                        new StackLayoutItem(delBtn)
                    }};
                _customList.Items.Add(row);
            }
        }

        // ---------------- Helpers -----------------
        Label Muted(string t)
        {
            // The small dim label wraps at word boundaries, so long help text flows to the width
            // of the tab.
            return new Label { Text = t, Font = new Font("Consolas", 7),
                               TextColor = TextDim, Wrap = WrapMode.Word };
        }

        /// <summary>
        /// Every small button shares the input background and only the text colour varies. Amber
        /// marks save, dim marks reset and red marks delete.
        /// </summary>
        Button SmallBtn(string text, Color fg)
        {
            return new Button { Text = text, BackgroundColor = BgInput,
                               TextColor = fg, Font = new Font("Consolas", 7, FontStyle.Bold),
                               Height = 24 };
        }

        /// <summary>
        /// Used for each prompt editor. An expanding null item pushes the reset and save buttons to
        /// the right under the text area.
        /// </summary>
        Control GroupBox(string title, Control body, Button reset, Button save)
        {
            var box = new Panel { Padding = new Padding(6) };
            var inner = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(new Label { Text = title,
                        Font = new Font("Consolas", 9, FontStyle.Bold),
                        TextColor = Amber}),
                    new StackLayoutItem(body),
                    new StackLayoutItem(new StackLayout { Orientation = Orientation.Horizontal,
                        Spacing = 4, Items = {
                        new StackLayoutItem(null, true), reset, save } })
                }};
            box.Content = inner;
            return box;
        }

        /// <summary>
        /// Same frame as GroupBox but with no button row and a caller-chosen title colour. The
        /// custom-styles tab uses it.
        /// </summary>
        Control TitledBox(string title, Control body, Color titleColor)
        {
            var box = new Panel { Padding = new Padding(6) };
            var inner = new StackLayout { Orientation = Orientation.Vertical, Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = {
                    new StackLayoutItem(new Label { Text = title,
                        Font = new Font("Consolas", 9, FontStyle.Bold),
                        TextColor = titleColor}),
                    new StackLayoutItem(body)
                }};
            box.Content = inner;
            return box;
        }

        /// <summary>
        /// Each tab is wrapped in this, so long lists of keys or prompts scroll instead of
        /// stretching the dialog.
        /// </summary>
        Control Scroll(Control inner)
        {
            return new Scrollable { Content = inner, BackgroundColor = BgDeep,
                                    Border = BorderType.None };
        }
    }
}
