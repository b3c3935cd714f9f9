/*
 * Builds the launcher window: a header, six tab buttons that each bring one docked view to the
 * front inside a shared content panel, and a status area with a progress bar and the Site,
 * Options, Repair and PLAY buttons. The Updater runs on a background thread started by Atualizar
 * and reports back through its Status, Done and SelfUpdate callbacks, each of which Ui marshals to
 * the window thread. Site data comes from the API through Chamar, which runs the request on the
 * thread pool and hands the response to a display method on the window thread. MostrarInicio fills
 * the news, event, spot and guild lists and the carousel, and MostrarConta rebuilds the account
 * tab from token, conta and aviso. A one-second timer drives the event countdowns and moves the
 * carousel on every sixth tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Milezo
{
    // Janela do launcher: atualização dos arquivos, JOGAR, opções e as páginas do site (início, notícias, eventos, spots, guildas e conta).
    internal class MainForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(22, 18, 14), Ink = Color.FromArgb(240, 232, 218), Gold = Color.FromArgb(243, 210, 122),
            Card = Color.FromArgb(34, 28, 22), Dim = Color.FromArgb(160, 150, 134), Line = Color.FromArgb(80, 70, 56), Dark = Color.FromArgb(30, 22, 8);
        /// <summary>
        /// pt-BR formatting is used with "N0" so thousands get dots, e.g. 12500 becomes "12.500".
        /// </summary>
        private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
        private readonly Font fGrande = Fontes.Black(30), fTitulo = Fontes.Bold(17), fMedio = Fontes.Medium(14), fTexto = Fontes.Texto(14), fPequeno = Fontes.Texto(12);

        private readonly Config cfg;
        private readonly Updater upd;
        /// <summary>
        /// The update thread. Atualizar will not start a second one while this one is alive.
        /// </summary>
        private Thread trabalho;
        /// <summary>
        /// These are internal so the tests can read the status text and press the buttons.
        /// </summary>
        internal readonly Label lblStatus, lblDetalhe;
        private readonly ProgressBar barra;
        internal readonly Button btnJogar, btnReparar, btnOpcoes, btnSite;
        private readonly Panel carrossel, pConta;
        private readonly Button btnSlide;
        internal readonly FlowLayoutPanel pNoticias, pEventos, pSpots, pGuildas;
        private readonly List<Button> abas = new List<Button>();
        /// <summary>
        /// A Windows Forms timer fires on the window thread, so Tique can change labels without
        /// marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Images are cached by name and filled lazily by Img. Whatever Program.Res returns is
        /// stored, so a null result is also cached and not requested again.
        /// </summary>
        private readonly Dictionary<string, Image> imagens = new Dictionary<string, Image>();
        /// <summary>
        /// Each event is paired with its countdown label. MostrarInicio rebuilds the list and Tique
        /// rewrites the labels.
        /// </summary>
        private readonly List<KeyValuePair<EventItem, Label>> contagens = new List<KeyValuePair<EventItem, Label>>();
        /// <summary>
        /// slideAtual indexes slides. tiques counts timer ticks for carousel rotation and only
        /// advances while there is more than one slide.
        /// </summary>
        private int slideAtual, tiques;
        /// <summary>
        /// While this is non-null it appears above every list and in an empty carousel. It starts
        /// as the loading text and MostrarInicio sets it to null when the response has JSON and no
        /// error.
        /// </summary>
        private string avisoInicio = "Carregando as novidades...";
        /// <summary>
        /// token is null when logged out. aviso is the message shown in the account tab and
        /// survives each rebuild of that tab.
        /// </summary>
        internal string token, aviso;
        internal ContaInfo conta;
        internal List<Slide> slides = new List<Slide>();
        internal List<NewsItem> noticias = new List<NewsItem>();
        internal List<EventItem> eventos = new List<EventItem>();
        internal List<SpotItem> spots = new List<SpotItem>();
        internal List<GuildItem> guildas = new List<GuildItem>();
        /// <summary>
        /// These are recreated on every MostrarConta, so they always point at the controls
        /// currently on screen.
        /// </summary>
        private TextBox txtLogin, txtSenha;
        private Button btnEntrar;
        private Label lblAviso;

        public MainForm(Config c)
        {
            cfg = c;
            Text = cfg.ServerName + " · Launcher " + Program.Version;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(960, 600);
            BackColor = Bg; ForeColor = Ink; Font = fTexto;

            Txt(this, cfg.ServerName.ToUpperInvariant(), fGrande, Gold, 22, 18);
            Panel conteudo = new Panel { Location = new Point(24, 76), Size = new Size(912, 400), BackColor = Bg };
            carrossel = new Panel { Dock = DockStyle.Fill, BackColor = Card };
            carrossel.Paint += PintarSlide;
            // This button stays hidden until slides exist. Clicking it runs the action of
            // whichever slide is current.
            btnSlide = Btn(carrossel, string.Empty, new Point(32, 300), true);
            btnSlide.Size = new Size(150, 38); btnSlide.Visible = false;
            btnSlide.Click += (a, b) => { if (slides.Count > 0) slides[slideAtual].Acao(); };
            pNoticias = Lista(); pEventos = Lista(); pSpots = Lista(); pGuildas = Lista();
            pConta = new Panel { Dock = DockStyle.Fill, BackColor = Bg, AutoScroll = true };
            string[] nomes = { "INÍCIO", "NOTÍCIAS", "EVENTOS", "SPOTS", "GUILDAS", "CONTA" };
            Control[] vistas = { carrossel, pNoticias, pEventos, pSpots, pGuildas, pConta };
            // Tab i is placed at x = 420 + i*88, so the sixth tab (i = 5) starts at 860.
            for (int i = 0; i < vistas.Length; i++)
            {
                // Copying the view into a local gives each click handler its own view. A lambda
                // that captured the loop variable would see its final value, 6, which is past the
                // end of both arrays.
                Control vista = vistas[i];
                Button aba = new Button { Text = nomes[i], Location = new Point(420 + i * 88, 24), Size = new Size(84, 34), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Bg, ForeColor = Dim, Font = fMedio };
                aba.FlatAppearance.BorderSize = 0;
                aba.Click += (a, b) => Mostrar(vista, aba);
                // All six views fill the same panel, so the only thing that decides which one is
                // visible is z-order, which Mostrar changes.
                conteudo.Controls.Add(vista); Controls.Add(aba); abas.Add(aba);
            }
            Controls.Add(conteudo);

            lblStatus = Txt(this, "Pronto.", fMedio, Ink, 24, 494);
            lblDetalhe = Txt(this, string.Empty, fPequeno, Dim, 24, 518);
            // The range is 0–1000, so a fraction reported by the updater maps to per-mille.
            barra = new ProgressBar { Location = new Point(24, 546), Size = new Size(480, 12), Maximum = 1000 };
            Controls.Add(barra);
            btnSite = Btn(this, "Site", new Point(530, 530), false);
            btnOpcoes = Btn(this, "Opções", new Point(618, 530), false);
            btnReparar = Btn(this, "Reparar", new Point(706, 530), false);
            btnJogar = Btn(this, "JOGAR", new Point(800, 496), true);
            btnJogar.Size = new Size(136, 68); btnJogar.Font = Fontes.Black(22);

            upd = new Updater(cfg);
            // A negative fraction switches to a marquee for progress of unknown length. Otherwise
            // the value is clamped at 1 and scaled, e.g. 0.375 becomes 375.
            upd.Status = (t, d, p) => Ui(() =>
            {
                lblStatus.Text = t; lblDetalhe.Text = d;
                barra.Style = p < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (p >= 0) barra.Value = (int)(Math.Min(1, p) * barra.Maximum);
            });
            // PLAY is enabled only when the update succeeded. Reparar is re-enabled either way, so
            // the user can retry after a failure.
            upd.Done = (ok, msg) => Ui(() =>
            {
                lblStatus.Text = ok ? "Jogo atualizado. Bom jogo!" : "Falha na atualização: " + msg;
                lblDetalhe.Text = ok ? msg : "Clique em Reparar para tentar de novo.";
                barra.Style = ProgressBarStyle.Continuous; barra.Value = ok ? barra.Maximum : 0;
                btnJogar.Enabled = ok; btnReparar.Enabled = true;
            });
            // This receives the path of the downloaded launcher executable and swaps it in on the
            // window thread.
            upd.SelfUpdate = fresh => Ui(() => TrocarLauncher(fresh));

            btnJogar.Click += (a, b) => Jogar();
            btnReparar.Click += (a, b) => Atualizar(true);
            btnOpcoes.Click += (a, b) => { using (OptionsForm f = new OptionsForm(cfg)) f.ShowDialog(this); };
            btnSite.Click += (a, b) => Program.Open(cfg.Site);
            relogio.Tick += (a, b) => Tique();
            // Setting Cancel makes an ongoing download throw on its next chunk. Stopping the timer
            // keeps Tique from running on a closing form.
            FormClosing += (a, b) => { upd.Cancel = true; relogio.Stop(); };

            Mostrar(carrossel, abas[0]);
            // The handle is forced here, before the form is shown, because the update thread and
            // the API calls started below report back through BeginInvoke, which needs an existing
            // handle.
            CreateHandle();
            // With auto-update on, PLAY stays disabled until Done reports success. With it off,
            // PLAY can be used right away.
            btnJogar.Enabled = !cfg.AutoUpdate;
            if (cfg.AutoUpdate) Atualizar(false);
            // A saved session token is reused. MostrarConta first shows either the login form or
            // the loading state, and CarregarConta replaces that once the account arrives.
            token = Sessao.Ler();
            MostrarConta();
            if (token != null) CarregarConta();
            // The home request also carries the token, which may be null.
            Chamar(() => Api.Enviar("GET", cfg.ApiUrl + "/inicio", null, token), MostrarInicio);
            relogio.Start();
        }

        internal void Atualizar(bool reparar)
        {
            if (trabalho != null && trabalho.IsAlive) return;
            // Done re-enables both buttons when the run ends.
            btnJogar.Enabled = btnReparar.Enabled = false;
            trabalho = new Thread(() => upd.Run(reparar)) { IsBackground = true };
            trabalho.Start();
        }

        // O exe em uso não pode ser sobrescrito: ele vai para o lado (.old), a versão nova toma o nome e abre com /novo.
        private void TrocarLauncher(string novo)
        {
            string exe = Application.ExecutablePath, velho = exe + ".old";
            try
            {
                // The leftover .old from the previous swap is removed first, because File.Move
                // fails when the target already exists.
                if (File.Exists(velho)) File.Delete(velho);
                File.Move(exe, velho);
                File.Move(novo, exe);
                // The new launcher is started with /novo from the game folder, and this instance
                // closes.
                Process.Start(new ProcessStartInfo(exe, "/novo") { WorkingDirectory = Program.Dir });
                Close();
            }
            catch (Exception ex) { Program.LogError(ex); lblStatus.Text = "Não foi possível atualizar o launcher."; lblDetalhe.Text = ex.Message; btnReparar.Enabled = true; }
        }

        internal void Jogar()
        {
            // Default game options are ensured before every launch attempt, including one that
            // fails because the client is missing.
            GameOptions.EnsureDefaults();
            string exe = Path.Combine(Program.Dir, cfg.Exe);
            if (!File.Exists(exe)) { lblStatus.Text = "Cliente do jogo não encontrado: " + cfg.Exe; lblDetalhe.Text = "Clique em Reparar para baixar os arquivos do jogo."; return; }
            try { Process.Start(new ProcessStartInfo(exe, "connect /u" + cfg.Ip + " /p" + cfg.Port) { WorkingDirectory = Program.Dir, UseShellExecute = false }); }
            catch (Exception ex) { Program.LogError(ex); lblStatus.Text = "Não foi possível abrir o jogo."; lblDetalhe.Text = ex.Message; return; }
            // The launcher closes only after the client process has started.
            if (cfg.CloseOnPlay) Close();
        }

        // As chamadas ao site rodam fora da tela; o resultado volta para a thread da janela.
        private void Chamar(Func<Api.Resposta> chamada, Action<Api.Resposta> mostrar) { ThreadPool.QueueUserWorkItem(delegate { Api.Resposta r = chamada(); Ui(() => mostrar(r)); }); }
        /// <summary>
        /// BeginInvoke queues the action without waiting for it. Once the form is disposed, or when
        /// there is no handle and BeginInvoke throws InvalidOperationException, the action is
        /// silently dropped, so responses that arrive late after closing do nothing.
        /// </summary>
        private void Ui(Action a) { try { if (!IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { } }

        // O JSON já lido volta a texto porque o ConvertToType do Mono não aceita as listas de DeserializeObject.
        private static T Ler<T>(object json) { JavaScriptSerializer s = new JavaScriptSerializer(); return s.Deserialize<T>(s.Serialize(json)); }
        /// <summary>
        /// The array under the key is converted to a typed list. A missing array gives an empty
        /// list, so callers can loop without null checks.
        /// </summary>
        private static List<T> Lista<T>(object json, string chave) { return Ler<List<T>>(Net.A(json, chave)) ?? new List<T>(); }

        /// <summary>Próximo início de um evento diário marcado para "HH:mm": hoje, ou amanhã se o de hoje já passou.</summary>
        internal static DateTime Proximo(string hora, DateTime agora)
        {
            // At 19:00, "20:30" gives 20:30 today. "09:30" gives 09:30 today, which is not later
            // than now, so the result is 09:30 tomorrow. A start exactly equal to now also moves
            // to the next day, because the comparison is strict.
            DateTime d = agora.Date + TimeSpan.Parse(hora, CultureInfo.InvariantCulture);
            return d > agora ? d : d.AddDays(1);
        }

        private void MostrarInicio(Api.Resposta r)
        {
            // avisoInicio is the API error text if there is one, otherwise a fixed message when
            // there is no JSON, otherwise null.
            avisoInicio = r.Erro ?? (r.Json == null ? "Não foi possível carregar as novidades." : null);
            slides = Lista<Slide>(r.Json, "Slides");
            IList brutos = Net.A(r.Json, "Slides");
            // Slide actions are not part of the JSON mapping. Each link is read from the raw
            // element at the same index, and the per-iteration local is what the action captures.
            for (int i = 0; i < slides.Count; i++) { string link = Net.S(brutos[i], "Link"); slides[i].Acao = () => Program.Open(link); }
            noticias = Lista<NewsItem>(r.Json, "Noticias");
            eventos = Lista<EventItem>(r.Json, "Eventos");
            brutos = Net.A(r.Json, "Eventos");
            for (int i = 0; i < eventos.Count; i++)
            {
                string cor = Net.S(brutos[i], "Cor");
                // Cor is an optional HTML color, and an empty value falls back to gold.
                eventos[i].Color = cor.Length > 0 ? ColorTranslator.FromHtml(cor) : Gold;
                // The next start time is computed locally from the daily "HH:mm" time, not taken
                // from the server.
                eventos[i].At = Proximo(eventos[i].Time, DateTime.Now);
            }
            // Sorting by next start puts the soonest event first.
            eventos.Sort((x, y) => x.At.CompareTo(y.At));
            spots = Lista<SpotItem>(r.Json, "Spots");
            guildas = Lista<GuildItem>(r.Json, "Guildas");

            slideAtual = 0; MostrarSlide();
            Preencher(pNoticias, noticias, 100, (p, n) =>
            {
                Txt(p, n.Cat.ToUpperInvariant() + "  ·  " + n.Date, fPequeno, Gold, 16, 10);
                Txt(p, n.Title, fTitulo, Ink, 16, 28);
                Txt(p, n.Text, fTexto, Dim, 16, 54, p.Width - 32);
                p.Cursor = Cursors.Hand;
                p.Click += (a, b) => Program.Open(n.Url);
                // The child labels would otherwise swallow clicks made on the text, so they open
                // the same link as the card.
                foreach (Control c in p.Controls) c.Click += (a, b) => Program.Open(n.Url);
            });
            // The old countdown labels are thrown away by Preencher, so their pairs have to be
            // cleared before the new ones are added.
            contagens.Clear();
            Preencher(pEventos, eventos, 84, (p, e) =>
            {
                p.Controls.Add(new Panel { Bounds = new Rectangle(0, 0, 6, 84), BackColor = e.Color });
                p.Controls.Add(new PictureBox { Bounds = new Rectangle(18, 10, 64, 64), Image = Img(e.Img), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Bg });
                Txt(p, e.Name, fTitulo, e.Color, 96, 10);
                Txt(p, e.Type + "  ·  prêmio: " + e.Reward, fTexto, Ink, 96, 34);
                Txt(p, "Todos os dias às " + e.Time, fPequeno, Dim, 96, 56);
                // The countdown label starts empty and is filled by Tique.
                contagens.Add(new KeyValuePair<EventItem, Label>(e, Txt(p, string.Empty, fTitulo, e.Color, p.Width - 230, 30)));
            });
            Preencher(pSpots, spots, 104, (p, s) =>
            {
                Txt(p, "Nível " + s.Band, fTitulo, Gold, 16, 10);
                Txt(p, s.Diff, fMedio, Gold, p.Width - 120, 12);
                Txt(p, "A partir do nível " + s.Level + "  ·  " + s.Map + " (" + s.X + ", " + s.Y + ")  ·  " + s.Move, fTexto, Ink, 16, 36);
                Txt(p, "Monstros: " + s.Monsters, fTexto, Dim, 16, 58);
                Txt(p, s.Tip, fPequeno, Dim, 16, 80);
            });
            Preencher(pGuildas, guildas, 56, (p, g) =>
            {
                // The rank comes from the position in the server's list: the first guild shows
                // "1º".
                Txt(p, (guildas.IndexOf(g) + 1) + "º", fGrande, Gold, 12, 8);
                Txt(p, g.Nome, fTitulo, Ink, 80, 8);
                Txt(p, "Mestre " + g.Mestre + "  ·  " + g.Membros + " membros", fPequeno, Dim, 80, 32);
                Txt(p, g.Pontos.ToString("N0", Br) + " pontos", fTitulo, Gold, p.Width - 180, 18);
            });
            // Running one tick immediately fills the countdowns without waiting a second for the
            // timer.
            Tique();
        }

        /// <summary>
        /// Clears the list and, when avisoInicio is set, puts that message first. It then adds one
        /// card per item, as wide as the list minus 24 and altura pixels high, and calls montar to
        /// fill each card.
        /// </summary>
        private void Preencher<T>(FlowLayoutPanel lista, List<T> itens, int altura, Action<Panel, T> montar)
        {
            lista.Controls.Clear();
            if (avisoInicio != null) lista.Controls.Add(new Label { Text = avisoInicio, Font = fTexto, ForeColor = Gold, AutoSize = true, Margin = new Padding(0, 12, 0, 0) });
            foreach (T item in itens)
            {
                Panel p = new Panel { Size = new Size(lista.ClientSize.Width - 24, altura), BackColor = Card, Margin = new Padding(0, 0, 0, 10) };
                lista.Controls.Add(p);
                montar(p, item);
            }
        }

        private void Tique()
        {
            DateTime agora = DateTime.Now;
            foreach (KeyValuePair<EventItem, Label> c in contagens)
            {
                // An event whose start has passed rolls over to its next daily start, so the
                // countdown never goes negative.
                if (c.Key.At <= agora) c.Key.At = Proximo(c.Key.Time, agora);
                TimeSpan falta = c.Key.At - agora;
                // Hours come from TotalHours so they are not cut at 24, and minutes and seconds
                // come from the TimeSpan. For example, 1 h 5 min 9 s shows "começa em 01:05:09".
                c.Value.Text = "começa em " + ((int)falta.TotalHours).ToString("00") + falta.ToString("\\:mm\\:ss");
            }
            // With a one-second timer the slide changes about every six seconds. Because of the
            // short-circuit, tiques does not advance while there are fewer than two slides.
            if (slides.Count > 1 && ++tiques % 6 == 0) { slideAtual = (slideAtual + 1) % slides.Count; MostrarSlide(); }
        }

        private void MostrarSlide()
        {
            btnSlide.Visible = slides.Count > 0;
            if (slides.Count > 0) btnSlide.Text = slides[slideAtual].Botao;
            // Invalidate makes PintarSlide redraw the carousel with the new current slide.
            carrossel.Invalidate();
        }

        private void PintarSlide(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush ouro = new SolidBrush(Gold), tinta = new SolidBrush(Ink), linha = new SolidBrush(Line))
            {
                // With no slides, the carousel shows only the loading or error message, or nothing
                // once that message is null.
                if (slides.Count == 0) { g.DrawString(avisoInicio ?? string.Empty, fTexto, ouro, 32, 32); return; }
                Slide s = slides[slideAtual];
                Image img = Img(s.Imagem);
                // The slide image is stretched over the whole carousel before the text is drawn on
                // top of it.
                if (img != null) g.DrawImage(img, carrossel.ClientRectangle);
                g.DrawString(s.Titulo.ToUpperInvariant(), fMedio, ouro, 32, 140);
                g.DrawString(s.Destaque, fGrande, tinta, 30, 162);
                g.DrawString(s.Linha, fTexto, tinta, 32, 214);
                g.DrawString(s.LinhaOuro, fMedio, ouro, 32, 240);
                // The dots are right-aligned and 18 px apart. With a width of 912 and two slides,
                // they sit at x = 852 and x = 870, and the current one is gold.
                for (int i = 0; i < slides.Count; i++) g.FillEllipse(i == slideAtual ? ouro : linha, carrossel.Width - 24 - (slides.Count - i) * 18, carrossel.Height - 26, 10, 10);
            }
        }

        private Image Img(string nome)
        {
            Image i;
            if (string.IsNullOrEmpty(nome)) return null;
            if (!imagens.TryGetValue(nome, out i)) imagens[nome] = i = Program.Res(nome);
            return i;
        }

        internal void Entrar(string login, string senha)
        {
            btnEntrar.Enabled = false;
            // The body is built by hand, with each value passed through Api.Str. The Entrar button
            // stays disabled while the request runs.
            Chamar(() => Api.Enviar("POST", cfg.ApiUrl + "/login", "{\"login\":" + Api.Str(login) + ",\"senha\":" + Api.Str(senha) + "}", null), r =>
            {
                string t = Net.S(r.Json, "token");
                // A reply without a token keeps the user logged out, shows the server error or a
                // fallback message, and re-enables Entrar.
                if (t.Length == 0) { lblAviso.Text = aviso = r.Erro ?? "Não foi possível entrar agora."; btnEntrar.Enabled = true; return; }
                aviso = null;
                // The token is kept in memory and saved for the next start. The login form stays
                // on screen until CarregarConta's reply redraws the tab.
                Sessao.Salvar(token = t);
                CarregarConta();
            });
        }

        internal void CarregarConta()
        {
            Chamar(() => Api.Enviar("GET", cfg.ApiUrl + "/conta", null, token), r =>
            {
                // An expired session has already been handled by Sair, so there is nothing left to
                // draw here.
                if (Expirou(r)) return;
                // On an error the token is kept, and the tab shows the error text in place of
                // account details.
                conta = r.Erro == null ? Ler<ContaInfo>(r.Json) : null;
                if (conta == null) aviso = r.Erro ?? "Não foi possível carregar a conta.";
                MostrarConta();
            });
        }

        internal void Resgatar()
        {
            Chamar(() => Api.Enviar("POST", cfg.ApiUrl + "/diaria", "{}", token), r =>
            {
                if (Expirou(r)) return;
                // The server's error text is shown, or a success message, and in both cases the
                // account is reloaded so balances and the reward row are refreshed.
                aviso = r.Erro ?? "Recompensa resgatada!";
                CarregarConta();
            });
        }

        // {"erro":"sessao"}: o token não existe mais ou venceu, então volta ao login.
        private bool Expirou(Api.Resposta r)
        {
            if (Net.S(r.Json, "erro") != "sessao") return false;
            Sair("Sua sessão expirou. Entre de novo.");
            return true;
        }

        /// <summary>
        /// Clears the stored session and the in-memory state, then redraws the login form. A null
        /// reason leaves no message.
        /// </summary>
        internal void Sair(string motivo)
        {
            Sessao.Apagar();
            token = null; conta = null; aviso = motivo;
            MostrarConta();
        }

        /// <summary>
        /// The tab is rebuilt from scratch in one of three states: no token shows the login form; a
        /// token without an account shows only the message and Sair; a loaded account shows the
        /// full details.
        /// </summary>
        private void MostrarConta()
        {
            pConta.Controls.Clear();
            if (token == null)
            {
                Txt(pConta, "ENTRAR NA CONTA", fMedio, Gold, 300, 40);
                Txt(pConta, "Login", fTexto, Ink, 300, 76);
                txtLogin = Caixa(98, false);
                Txt(pConta, "Senha", fTexto, Ink, 300, 136);
                txtSenha = Caixa(158, true);
                btnEntrar = Btn(pConta, "Entrar", new Point(300, 202), true);
                btnEntrar.Click += (a, b) => Entrar(txtLogin.Text, txtSenha.Text);
                lblAviso = Txt(pConta, aviso ?? string.Empty, fTexto, Gold, 300, 250);
                return;
            }
            Btn(pConta, "Sair", new Point(0, 350), false).Click += (a, b) => Sair(null);
            lblAviso = Txt(pConta, aviso ?? (conta == null ? "Carregando a conta..." : string.Empty), fTexto, Gold, 0, 312);
            if (conta == null) return;
            ContaInfo c = conta;
            Txt(pConta, c.Nome, fGrande, Gold, 0, 0);
            string[] linhas =
            {
                string.IsNullOrEmpty(c.Vip) ? "Sem VIP" : "VIP " + c.Vip + " até " + c.VipAte,
                "Criada em " + c.CriadaEm + "  ·  último acesso " + c.UltimoAcesso,
                (c.EmailOk ? "E-mail confirmado" : "E-mail não confirmado") + "  ·  " + (c.Online ? "online agora" : "offline"),
                "Cash " + c.Cash.ToString("N0", Br) + "  ·  Gold " + c.Gold.ToString("N0", Br) + "  ·  Goblin " + c.Goblin.ToString("N0", Br),
                c.TotalResets + " resets  ·  rank geral " + c.RankGeral + "º  ·  rank " + c.RankNome + " " + c.RankClasse + "º"
            };
            // Line index 3, the balances, is drawn brighter than the others.
            for (int i = 0; i < linhas.Length; i++) Txt(pConta, linhas[i], fTexto, i == 3 ? Ink : Dim, 0, 44 + i * 22);

            Txt(pConta, "RECOMPENSA DIÁRIA", fMedio, Gold, 0, 168);
            for (int i = 0; i < c.Premios.Length; i++)
            {
                // DiaAtual is 1-based. With DiaAtual 3, tiles 0 and 1 count as past and tile 2 is
                // today, which also shows a check once DiariaFeita is set. Only today's unclaimed
                // tile is highlighted in gold.
                bool hoje = i == c.DiaAtual - 1, passou = i < c.DiaAtual - 1 || hoje && c.DiariaFeita;
                pConta.Controls.Add(new Label { Text = "Dia " + (i + 1) + "\n" + (passou ? "✓" : c.Premios[i].ToString("N0", Br)), Bounds = new Rectangle(i * 62, 194, 56, 50), TextAlign = ContentAlignment.MiddleCenter, Font = fPequeno, BackColor = hoje && !c.DiariaFeita ? Gold : Card, ForeColor = hoje && !c.DiariaFeita ? Dark : passou ? Line : Ink });
            }
            Button resgatar = Btn(pConta, "Resgatar", new Point(0, 256), true);
            // JogouHoje does not affect the button. It only chooses the hint text next to it.
            resgatar.Enabled = c.TemDiaria && !c.DiariaFeita;
            resgatar.Click += (a, b) => Resgatar();
            Txt(pConta, !c.TemDiaria ? "Sua conta não tem recompensa diária." : c.DiariaFeita ? "A recompensa de hoje já foi resgatada." : c.JogouHoje ? "A recompensa de hoje está liberada." : "Jogue hoje para liberar a recompensa.", fPequeno, Dim, 96, 266);

            // Characters are listed in a column at x = 470, with a new card every 80 px.
            int y = 0;
            if (c.Chars.Count == 0) Txt(pConta, "Nenhum personagem criado.", fTexto, Dim, 470, 0);
            foreach (CharItem ch in c.Chars)
            {
                Panel p = new Panel { Bounds = new Rectangle(470, y, 420, 72), BackColor = Card };
                pConta.Controls.Add(p);
                Txt(p, ch.Nome, fTitulo, Gold, 12, 8);
                Txt(p, (ch.Online ? "online" : "offline") + (ch.Pk ? "  ·  PK" : string.Empty), fPequeno, ch.Pk ? Color.FromArgb(230, 110, 90) : Dim, 300, 12);
                Txt(p, ch.Classe + "  ·  nível " + ch.Nivel + "  ·  " + ch.Resets + " resets  ·  " + ch.MResets + " master resets", fPequeno, Ink, 12, 32);
                Txt(p, ch.Pontos + " pontos a distribuir  ·  " + ch.Mapa + " (" + ch.X + ", " + ch.Y + ")" + (string.IsNullOrEmpty(ch.Guild) ? string.Empty : "  ·  guild " + ch.Guild), fPequeno, Dim, 12, 50);
                y += 80;
            }
        }

        private void Mostrar(Control vista, Button aba)
        {
            // Bringing a view to the front is what makes it visible, and the selected tab text
            // turns gold.
            vista.BringToFront();
            foreach (Button b in abas) b.ForeColor = b == aba ? Gold : Dim;
        }

        private FlowLayoutPanel Lista() { return new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Bg }; }

        private TextBox Caixa(int y, bool senha)
        {
            TextBox t = new TextBox { Location = new Point(300, y), Width = 300, BackColor = Card, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = fTexto, UseSystemPasswordChar = senha };
            pConta.Controls.Add(t); return t;
        }

        private static Label Txt(Control pai, string t, Font f, Color c, int x, int y, int largura = 0)
        {
            // A width of 0 leaves the label unlimited. A positive width makes long text wrap
            // within it.
            Label l = new Label { Text = t, Font = f, ForeColor = c, BackColor = Color.Transparent, Location = new Point(x, y), AutoSize = true, MaximumSize = new Size(largura, 0) };
            pai.Controls.Add(l); return l;
        }

        private Button Btn(Control pai, string t, Point p, bool primary)
        {
            Button b = new Button { Text = t, Location = p, Size = new Size(84, 34), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? Color.FromArgb(227, 182, 90) : Color.FromArgb(40, 34, 28), ForeColor = primary ? Dark : Ink, Font = fMedio };
            b.FlatAppearance.BorderColor = primary ? Gold : Line;
            pai.Controls.Add(b); return b;
        }
    }
}
