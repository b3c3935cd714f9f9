/*
 * Shows a modal dialog for editing game options kept by GameOptions and the launcher's
 * close-on-play setting kept in Config. The constructor lays out the controls top to bottom using
 * a running y offset, then LoadOptions fills them from the stored values, falling back to
 * defaults. Salvar runs Save, which writes each option through GameOptions, updates the shared
 * Config and rewrites one key in Launcher.ini through SaveIni. Cancelar closes the dialog without
 * writing anything. Failures in either store are shown in a message box instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Milezo
{
    internal class OptionsForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(22, 18, 14), Ink = Color.FromArgb(240, 232, 218), Gold = Color.FromArgb(243, 210, 122);

        private ComboBox cbRes, cbLang;
        private CheckBox chkWin, chkMusic, chkSound, chkClose;
        private TrackBar tbVol;
        private Label lblVol;
        /// <summary>
        /// Config object passed in by the caller; Save changes CloseOnPlay on it directly, so the
        /// caller sees the new value after the dialog closes.
        /// </summary>
        private readonly Config cfg;

        public OptionsForm(Config c)
        {
            cfg = c;
            Text = "Opções do jogo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 392);
            BackColor = Bg; ForeColor = Ink;
            Font = new Font("Segoe UI", 9.5f);

            // Vertical layout cursor: each row adds its own height, and Check moves it down by 32
            // through its ref parameter.
            int y = 18;
            Add(new Label { Text = "OPÇÕES DO JOGO", ForeColor = Gold, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(20, y), AutoSize = true });
            y += 34;

            Add(new Label { Text = "Resolução", Location = new Point(20, y + 4), AutoSize = true });
            cbRes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, y), Width = 240, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 28, 22), ForeColor = Ink };
            cbRes.Items.AddRange(GameOptions.Resolutions);
            Add(cbRes);
            y += 38;

            Add(new Label { Text = "Idioma", Location = new Point(20, y + 4), AutoSize = true });
            cbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, y), Width = 240, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(34, 28, 22), ForeColor = Ink };
            cbLang.Items.AddRange(GameOptions.LangNames);
            Add(cbLang);
            y += 44;

            chkWin = Check("Jogar em janela", ref y);
            chkMusic = Check("Música", ref y);
            chkSound = Check("Efeitos sonoros", ref y);

            y += 2;
            Add(new Label { Text = "Volume", Location = new Point(20, y + 6), AutoSize = true });
            tbVol = new TrackBar { Minimum = 0, Maximum = 10, TickFrequency = 1, Location = new Point(144, y), Width = 200, AutoSize = false, Height = 32, BackColor = Bg };
            lblVol = new Label { Location = new Point(350, y + 6), AutoSize = true, ForeColor = Gold, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            // The trackbar uses a 0–10 scale that is shown as a percentage, so a value of 7
            // displays as "70%".
            tbVol.ValueChanged += (a, b) => { lblVol.Text = (tbVol.Value * 10) + "%"; };
            // The volume slider is disabled whenever sound effects are switched off.
            chkSound.CheckedChanged += (a, b) => { tbVol.Enabled = chkSound.Checked; };
            Add(tbVol); Add(lblVol);
            y += 46;

            chkClose = Check("Fechar o launcher ao abrir o jogo", ref y);
            y += 14;

            Button ok = Btn("Salvar", new Point(212, y), true);
            // Save handles its own exceptions, so the dialog still closes with OK even when
            // writing the options failed.
            ok.Click += (a, b) => { Save(); DialogResult = DialogResult.OK; Close(); };
            Button cancel = Btn("Cancelar", new Point(312, y), false);
            cancel.Click += (a, b) => { Close(); };
            AcceptButton = ok; CancelButton = cancel;

            // Must run after every control has been created, because it assigns to all of them.
            LoadOptions();
        }

        private void Add(Control c) { Controls.Add(c); }

        private CheckBox Check(string t, ref int y)
        {
            CheckBox cb = new CheckBox { Text = t, Location = new Point(20, y), AutoSize = true, ForeColor = Ink, FlatStyle = FlatStyle.Flat };
            Add(cb); y += 32; return cb;
        }

        private Button Btn(string t, Point p, bool primary)
        {
            Button b = new Button { Text = t, Location = p, Size = new Size(90, 34), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? Color.FromArgb(227, 182, 90) : Color.FromArgb(40, 34, 28), ForeColor = primary ? Color.FromArgb(30, 22, 8) : Ink, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            b.FlatAppearance.BorderColor = primary ? Gold : Color.FromArgb(80, 70, 56);
            Add(b); return b;
        }

        private void LoadOptions()
        {
            int r = GameOptions.Get("Resolution", 2);
            // A stored index outside the list falls back to entry 2. For example, a stored 9 with
            // five items selects index 2.
            cbRes.SelectedIndex = (r >= 0 && r < cbRes.Items.Count) ? r : 2;
            // The language is stored as a code from Langs, and its index selects the matching name
            // in LangNames, so the two arrays must stay in the same order. An unknown code selects
            // the first entry.
            int li = Array.IndexOf(GameOptions.Langs, GameOptions.GetS("LangSelection", "Por"));
            cbLang.SelectedIndex = li >= 0 ? li : 0;
            chkWin.Checked = GameOptions.Get("WindowMode", 1) == 1;
            chkMusic.Checked = GameOptions.Get("MusicOnOff", 1) == 1;
            chkSound.Checked = GameOptions.Get("SoundOnOff", 1) == 1;
            // Clamps the stored level to 0–10, so 14 becomes 10 and -3 becomes 0.
            tbVol.Value = Math.Max(tbVol.Minimum, Math.Min(tbVol.Maximum, GameOptions.Get("VolumeLevel", 5)));
            // Set here directly because ValueChanged does not fire when the stored value equals
            // the trackbar's starting value of 0.
            lblVol.Text = (tbVol.Value * 10) + "%";
            // CheckedChanged does not fire if the box stays unchecked, so the slider's enabled
            // state is set here for the initial load.
            tbVol.Enabled = chkSound.Checked;
            chkClose.Checked = cfg.CloseOnPlay;
        }

        private void Save()
        {
            try
            {
                GameOptions.Set("Resolution", cbRes.SelectedIndex);
                // If nothing is selected, SelectedIndex is -1, and Math.Max turns that into the
                // first language code.
                GameOptions.SetS("LangSelection", GameOptions.Langs[Math.Max(0, cbLang.SelectedIndex)]);
                GameOptions.Set("WindowMode", chkWin.Checked ? 1 : 0);
                GameOptions.Set("MusicOnOff", chkMusic.Checked ? 1 : 0);
                GameOptions.Set("SoundOnOff", chkSound.Checked ? 1 : 0);
                GameOptions.Set("VolumeLevel", tbVol.Value);
            }
            catch (Exception ex) { MessageBox.Show(this, "Não foi possível salvar: " + ex.Message); }
            // This runs even when the game options above failed to save, so the close preference
            // is always stored in memory, and in Launcher.ini unless writing it fails.
            cfg.CloseOnPlay = chkClose.Checked;
            SaveIni("FecharAoJogar", chkClose.Checked ? "1" : "0");
        }

        /// <summary>
        /// Updates or adds a single key=value line in Launcher.ini in the program directory,
        /// without touching any other lines.
        /// </summary>
        private static void SaveIni(string key, string value)
        {
            try
            {
                string ini = Path.Combine(Program.Dir, "Launcher.ini");
                // A missing file starts as a single [Launcher] section header. The file is read
                // and written with the system default encoding.
                List<string> lines = File.Exists(ini) ? new List<string>(File.ReadAllLines(ini, Encoding.Default)) : new List<string> { "[Launcher]" };
                bool done = false;
                for (int i = 0; i < lines.Count; i++)
                    if (lines[i].TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) { lines[i] = key + "=" + value; done = true; }
                // A new key is appended at the end of the file, so it ends up in the last section.
                if (!done) { lines.Add(key + "=" + value); }
                File.WriteAllLines(ini, lines.ToArray(), Encoding.Default);
            }
            catch (Exception ex) { MessageBox.Show("Não foi possível salvar: " + ex.Message); }
        }
    }
}
