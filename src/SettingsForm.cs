using System.Drawing;
using System.Windows.Forms;

namespace FenriLix
{
    // The game's options over config.ini. OK saves them; Cancel leaves the file as it was.
    internal class SettingsForm : Form
    {
        private readonly IniFile _ini;
        private readonly ComboBox _language, _resolution;
        private readonly CheckBox _window, _music, _sound;

        public SettingsForm(string configPath)
        {
            _ini = new IniFile(configPath);
            Text = "FenriLix - Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(340, 250);
            BackColor = Color.FromArgb(18, 15, 22);
            ForeColor = Theme.Text;
            Font = Theme.Font("Segoe UI", 9.5f, FontStyle.Regular);

            _language = AddChoice("Language", 20, "Language", new[] { "English", "Deutsch", "Español", "Français", "Português", "Polski" });
            _resolution = AddChoice("Resolution", 60, "Resolution", new[] { "800x600", "1024x768", "1280x720", "1280x1024", "1366x768", "1600x900", "1920x1080" });
            _window = AddCheck("Window mode", 100, "WindowMode");
            _music = AddCheck("Music", 130, "Music");
            _sound = AddCheck("Sound", 160, "Sound");

            GoldButton ok = new GoldButton { Text = "OK", Primary = true, Bounds = new Rectangle(120, 202, 100, 34) };
            ok.Click += delegate { DialogResult = DialogResult.OK; };
            GoldButton cancel = new GoldButton { Text = "CANCEL", Bounds = new Rectangle(228, 202, 100, 34) };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.AddRange(new Control[] { ok, cancel });

            FormClosed += delegate
            {
                if (DialogResult != DialogResult.OK) { return; }
                _ini.Set(Config.Section, "Language", _language.Text);
                _ini.Set(Config.Section, "Resolution", _resolution.Text);
                _ini.Set(Config.Section, "WindowMode", _window.Checked ? "1" : "0");
                _ini.Set(Config.Section, "Music", _music.Checked ? "1" : "0");
                _ini.Set(Config.Section, "Sound", _sound.Checked ? "1" : "0");
                _ini.Save();
            };
        }

        private ComboBox AddChoice(string label, int y, string key, string[] values)
        {
            Controls.Add(new Label { Text = label, ForeColor = Theme.Gold, Bounds = new Rectangle(20, y + 3, 110, 22) });
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 28, 36), ForeColor = Theme.Text, Bounds = new Rectangle(140, y, 180, 24) };
            box.Items.AddRange(values);
            // A value that the list lacks is offered too, so OK never changes what it did not show.
            string current = _ini.Get(Config.Section, key);
            if (!string.IsNullOrEmpty(current) && !box.Items.Contains(current)) { box.Items.Add(current); }
            box.SelectedItem = string.IsNullOrEmpty(current) ? values[0] : current;
            Controls.Add(box);
            return box;
        }

        private CheckBox AddCheck(string label, int y, string key)
        {
            CheckBox box = new CheckBox { Text = label, ForeColor = Theme.Text, FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(140, y, 180, 24), Checked = _ini.Get(Config.Section, key) != "0" };
            Controls.Add(box);
            return box;
        }
    }
}
