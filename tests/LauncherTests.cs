/*
 * xUnit tests that drive the launcher end to end. Each test gets a fresh temporary folder with
 * game and patch subfolders, points Program.Dir and XDG_CONFIG_HOME there, writes a Launcher.ini,
 * and starts Python stub servers on free ports. Parallel runs are disabled because Program.Dir and
 * the environment are process-wide. Rodar runs the Updater synchronously, while Esperar pumps
 * window messages so MainForm's BeginInvoke callbacks can run while it polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Milezo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Cada teste tem sua pasta de jogo (Program.Dir), sua pasta de patch e o servidor de stubs/ numa porta livre.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The stubs folder is found four levels above the test binaries.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
    readonly string pasta = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N")), jogo, patch;
    readonly List<Process> servidores = new List<Process>();

    public LauncherTests()
    {
        jogo = Path.Combine(pasta, "jogo"); patch = Path.Combine(pasta, "patch");
        Directory.CreateDirectory(jogo); Directory.CreateDirectory(patch);
        // Program.Dir is static, so each test's constructor repoints it at its own game folder.
        Program.Dir = jogo;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(pasta, "config"));
    }

    public void Dispose()
    {
        // Servers are killed even when a test fails, and any cleanup error is ignored.
        foreach (Process p in servidores) try { p.Kill(); p.WaitForExit(); } catch { }
        try { Directory.Delete(pasta, true); } catch { }
    }

    string Servidor(Func<int, string> args)
    {
        // Binding to port 0 lets the system choose a free port. The listener is then stopped so
        // the Python server can bind that port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        servidores.Add(Process.Start(new ProcessStartInfo("python3", args(porta)) { UseShellExecute = false }));
        // The server is polled for up to 100 × 100 ms until a connection succeeds.
        for (int i = 0; i < 100; i++) try { using (new TcpClient("127.0.0.1", porta)) break; } catch (SocketException) { Thread.Sleep(100); }
        return "http://127.0.0.1:" + porta;
    }

    string Stub()
    {
        // Each test works on its own copy of site.json.
        File.Copy(Path.Combine(Stubs, "site.json"), Path.Combine(pasta, "site.json"));
        return Servidor(p => string.Join(" ", Path.Combine(Stubs, "servidor.py"), p, patch, Path.Combine(pasta, "site.json")));
    }

    Config Ini(string site, string extra = "")
    {
        // Auto-update and close-on-play are off by default. Extra lines come after the defaults,
        // and the tests rely on a repeated key taking the later value.
        File.WriteAllText(Path.Combine(jogo, "Launcher.ini"), "[Launcher]\r\nNomeServidor=Teste MU\r\nSite=" + site + "\r\nIP=127.0.0.1\r\nAtualizacaoAutomatica=0\r\nFecharAoJogar=0\r\n" + extra);
        return Config.Load();
    }

    static void Arquivo(string dir, string rel, string texto) { string f = Path.Combine(dir, rel); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, texto); }
    string NoJogo(string rel) { string f = Path.Combine(jogo, rel); return File.Exists(f) ? File.ReadAllText(f) : null; }

    static string Rodar(Config c, bool reparar)
    {
        Updater u = new Updater(c);
        string r = null;
        // Done is called synchronously inside Run, so the result string is set by the time Run
        // returns.
        u.Done = (ok, msg) => r = (ok ? "ok: " : "erro: ") + msg;
        u.Run(reparar);
        return r;
    }

    static void Esperar(Func<bool> pronto)
    {
        Stopwatch sw = Stopwatch.StartNew();
        // DoEvents runs the queued BeginInvoke callbacks. The wait gives up after 30 seconds and
        // then fails the assertion.
        while (!pronto() && sw.Elapsed.TotalSeconds < 30) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(pronto());
    }

    /// <summary>
    /// Collects the text of a control and all of its descendants, so assertions can search a whole
    /// view.
    /// </summary>
    static string Textos(Control c) { return c.Text + " " + string.Join(" ", c.Controls.Cast<Control>().Select(Textos)); }

    [Fact]
    public void Inicio_LeOIniEAbreAJanelaComONomeDoServidor()
    {
        Config c = Ini("http://127.0.0.1:9/", "Porta=5555\r\n");
        // The patch and API addresses are derived from Site.
        Assert.Equal("http://127.0.0.1:9/patch/", c.UpdateUrl);
        Assert.Equal("http://127.0.0.1:9/api/launcher", c.ApiUrl);
        Assert.Equal(5555, c.Port);
        // An empty Porta falls back to 44405.
        Assert.Equal(44405, Ini("http://127.0.0.1:9/", "Porta=\r\n").Port);
        using (MainForm f = new MainForm(c))
        {
            Assert.Contains("Teste MU", f.Text);
            Assert.True(f.btnJogar.Enabled);
        }
    }

    [Fact]
    public void AtualizacaoAutomatica_BaixaOQueFaltaEOQueMudouELiberaOJogar()
    {
        // One file is missing and one differs, which makes the two updated files the message
        // reports.
        Arquivo(patch, "Data/Local/Text.bmd", "textos");
        Arquivo(patch, "version.txt", "1.04");
        Arquivo(jogo, "version.txt", "1.03");
        using (MainForm f = new MainForm(Ini(Stub(), "AtualizacaoAutomatica=1\r\n")))
        {
            Assert.False(f.btnJogar.Enabled);
            Esperar(() => f.btnJogar.Enabled);
            Assert.Contains("2 arquivo(s) atualizado(s)", f.lblDetalhe.Text);
        }
        Assert.Equal("textos", NoJogo("Data/Local/Text.bmd"));
        Assert.Equal("1.04", NoJogo("version.txt"));
    }

    [Fact]
    public void Atualizacao_SegundaVezSoConfereEDeixaOsArquivosMantidos()
    {
        Arquivo(patch, "a.txt", "aaa");
        Arquivo(patch, "Config.ini", "padrao");
        // Config.ini is listed in manter.txt. Once the player has changed it, later runs,
        // including repair, keep the player's copy.
        File.WriteAllText(Path.Combine(pasta, "manter.txt"), "Config.ini\n");
        Config c = Ini(Stub());
        Assert.StartsWith("ok: 2 arquivo(s) atualizado(s)", Rodar(c, false));
        Assert.Equal("padrao", NoJogo("Config.ini"));
        Arquivo(jogo, "Config.ini", "do jogador, maior");
        Assert.StartsWith("ok: 2 arquivos verificados", Rodar(c, false));
        Assert.StartsWith("ok: 2 arquivos verificados", Rodar(c, true));
        Assert.Equal("do jogador, maior", NoJogo("Config.ini"));
    }

    [Fact]
    public void Reparar_ConfereOConteudoEBuscaOArquivoAlteradoDeMesmoTamanho()
    {
        Arquivo(patch, "Data/Player.bmd", "original");
        Config c = Ini(Stub());
        Assert.StartsWith("ok: 1 arquivo(s)", Rodar(c, false));
        string f = Path.Combine(jogo, "Data/Player.bmd");
        DateTime quando = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(f, quando);
        Assert.StartsWith("ok: 1 arquivos verificados", Rodar(c, false));
        // "estragad" has the same length as "original", and the timestamp is restored, so only
        // repair, which checks content, detects the change.
        File.WriteAllText(f, "estragad");
        File.SetLastWriteTimeUtc(f, quando);
        Assert.StartsWith("ok: 1 arquivos verificados", Rodar(c, false));
        using (MainForm form = new MainForm(c))
        {
            form.Atualizar(true);
            Esperar(() => form.btnJogar.Enabled);
        }
        Assert.Equal("original", NoJogo("Data/Player.bmd"));
    }

    [Fact]
    public void Atualizacao_PulaCaminhosInsegurosRecusaArquivoErradoERegistraOErro()
    {
        // A plain static server is used here, so the test controls manifest.json directly.
        string site = Servidor(p => "-m http.server " + p + " --bind 127.0.0.1 --directory " + pasta);
        Config c = Ini(site);
        Arquivo(patch, "ok.txt", "abc");
        string abc = "900150983cd24fb0d6963f7d28e17f72";
        Action<string> manifesto = files => File.WriteAllText(Path.Combine(patch, "manifest.json"), "{\"version\":\"7\",\"files\":[" + files + "]}");
        // The parent-relative, rooted and drive-prefixed paths are skipped, and only ok.txt is
        // installed.
        manifesto("{\"p\":\"../fora.txt\",\"s\":3,\"h\":\"" + abc + "\"},{\"p\":\"/raiz.txt\",\"s\":3,\"h\":\"" + abc + "\"},{\"p\":\"C:ok.txt\",\"s\":3,\"h\":\"" + abc + "\"},{\"p\":\"ok.txt\",\"s\":3,\"h\":\"" + abc + "\"}");
        Assert.Equal("ok: 1 arquivo(s) atualizado(s) · versão 7", Rodar(c, false));
        Assert.False(File.Exists(Path.Combine(pasta, "fora.txt")));

        File.Delete(Path.Combine(jogo, "ok.txt"));
        // A wrong hash and then a wrong size must each fail, and neither may leave the file or a
        // .tmp behind.
        manifesto("{\"p\":\"ok.txt\",\"s\":3,\"h\":\"00000000000000000000000000000000\"}");
        Assert.Equal("erro: Arquivo corrompido ao baixar ok.txt.", Rodar(c, false));
        manifesto("{\"p\":\"ok.txt\",\"s\":4,\"h\":\"" + abc + "\"}");
        Assert.Equal("erro: Tamanho errado ao baixar ok.txt.", Rodar(c, false));
        Assert.Empty(Directory.GetFiles(jogo, "ok.txt*"));

        // An UpdateUrl with no manifest gives an error, and the 404 is written to the log.
        Assert.Equal("erro: atualização não publicada no servidor.", Rodar(Ini(site, "UpdateUrl=" + site + "/nada/\r\n"), false));
        Assert.Contains("404", File.ReadAllText(Path.Combine(jogo, "launcher-erro.log")));
    }

    [Fact]
    public void AutoAtualizacao_TrocaOLauncherEmUsoEONovoSobeNormalmente()
    {
        File.Copy(Path.Combine(Bin, "Launcher.exe"), Path.Combine(jogo, "Launcher.exe"));
        File.Copy(Path.Combine(Bin, "Launcher.exe"), Path.Combine(patch, "Launcher.exe"));
        // One extra byte makes the published launcher differ from the one running, which triggers
        // the self-update.
        using (FileStream novo = File.Open(Path.Combine(patch, "Launcher.exe"), FileMode.Append)) novo.WriteByte(0);
        Arquivo(patch, "a.txt", "aaa");
        Ini(Stub(), "AtualizacaoAutomatica=1\r\n");
        Process.Start(new ProcessStartInfo("mono", "Launcher.exe") { WorkingDirectory = jogo, UseShellExecute = false });
        try
        {
            Esperar(() => NoJogo("a.txt") == "aaa");
            Assert.Equal(Net.Md5(Path.Combine(patch, "Launcher.exe")), Net.Md5(Path.Combine(jogo, "Launcher.exe")));
            Assert.True(File.Exists(Path.Combine(jogo, "Launcher.exe.old")));
        }
        finally { Process.Start("pkill", "-f " + jogo).WaitForExit(); }
    }

    [Fact]
    public void Jogar_AbreOClienteComOEnderecoDoServidorEFechaOLauncher()
    {
        Config c = Ini("http://127.0.0.1:9", "Executavel=nao-existe.exe\r\n");
        using (MainForm f = new MainForm(c))
        {
            f.Jogar();
            Assert.Contains("não encontrado", f.lblStatus.Text);
        }
        File.Copy(Path.Combine(Bin, "main.exe"), Path.Combine(jogo, "main.exe"));
        // With close-on-play on, a successful start disposes the form. The client copied from the
        // build output leaves its arguments in main.args.txt.
        MainForm form = new MainForm(Ini("http://127.0.0.1:9", "Porta=44405\r\nFecharAoJogar=1\r\n"));
        form.Show();
        form.btnJogar.PerformClick();
        Esperar(() => NoJogo("main.args.txt") != null);
        Assert.Equal("connect /u127.0.0.1 /p44405", NoJogo("main.args.txt"));
        Assert.True(form.IsDisposed);
        Assert.NotNull(GameOptions.Raw("Resolution"));
    }

    [Fact]
    public void Opcoes_SalvamNoRegistroEFecharAoJogarNoIni()
    {
        Config c = Ini("http://127.0.0.1:9", "FecharAoJogar=1\r\n");
        OptionsForm f = new OptionsForm(c);
        f.Show();
        // The first combo sets Resolution, the slider sets VolumeLevel (7 shows as 70%), and the
        // last checkbox is close-on-play, which is saved to the ini.
        f.Controls.OfType<ComboBox>().First().SelectedIndex = 4;
        f.Controls.OfType<TrackBar>().Single().Value = 7;
        f.Controls.OfType<CheckBox>().Last().Checked = false;
        f.Controls.OfType<Button>().First(b => b.Text == "Salvar").PerformClick();
        Assert.Equal(4, GameOptions.Get("Resolution", -1));
        Assert.Equal(7, GameOptions.Get("VolumeLevel", -1));
        Assert.False(Config.Load().CloseOnPlay);
        Assert.Contains("FecharAoJogar=0", File.ReadAllText(Path.Combine(jogo, "Launcher.ini")));
        using (OptionsForm de = new OptionsForm(c))
        {
            Assert.Equal(4, de.Controls.OfType<ComboBox>().First().SelectedIndex);
            Assert.Equal("70%", de.Controls.OfType<Label>().Single(l => l.Text.EndsWith("%")).Text);
        }
    }

    [Fact]
    public void Site_AbreOEnderecoDoIni()
    {
        string abrir = Path.Combine(pasta, "abrir.sh");
        // Site points at a script, so opening the site runs the script and it leaves a marker
        // file.
        File.WriteAllText(abrir, "#!/bin/sh\ntouch \"$0.aberto\"\n");
        Process.Start("chmod", "+x " + abrir).WaitForExit();
        using (MainForm f = new MainForm(Ini(abrir, "ApiUrl=http://127.0.0.1:9/api\r\n")))
        {
            f.Show();
            f.btnSite.PerformClick();
            Esperar(() => File.Exists(abrir + ".aberto"));
        }
    }

    [Fact]
    public void Conta_EntraMantemASessaoMostraOsPersonagensESaiQuandoExpira()
    {
        Config c = Ini(Stub());
        using (MainForm f = new MainForm(c))
        {
            // A wrong password shows the server message and saves no session. The right one saves
            // the token, a second form logs in from that saved session, and an invalid saved token
            // ends with the expired message and a cleared session.
            f.Entrar("heroi", "errada");
            Esperar(() => f.aviso != null);
            Assert.Equal("Login ou senha incorretos.", f.aviso);
            Assert.Null(Sessao.Ler());
            f.Entrar("heroi", "mu1234");
            Esperar(() => f.conta != null);
            Assert.Equal(f.token, Sessao.Ler());
        }
        using (MainForm f = new MainForm(c))
        {
            Esperar(() => f.conta != null);
            Assert.Equal(2, f.conta.Chars.Count);
            Assert.Equal(1500, f.conta.Cash);
            string tela = Textos(f);
            Assert.Contains("Aragorn", tela);
            Assert.Contains("Muse Elf  ·  nível 250  ·  22 resets", tela);
            Assert.Contains("Devias (210, 40)", tela);
            f.Sair(null);
            Assert.Null(Sessao.Ler());
        }
        Sessao.Salvar("vencido");
        using (MainForm f = new MainForm(c))
        {
            Esperar(() => f.aviso != null);
            Assert.Null(f.token);
            Assert.Null(Sessao.Ler());
            Assert.Contains("expirou", f.aviso);
        }
    }

    [Fact]
    public void Diaria_ResgataUmaVezPorDiaEDepoisRecusa()
    {
        using (MainForm f = new MainForm(Ini(Stub())))
        {
            f.Entrar("heroi", "mu1234");
            Esperar(() => f.conta != null);
            Assert.True(f.conta.TemDiaria && f.conta.JogouHoje && !f.conta.DiariaFeita);
            // The first claim raises Cash from 1500 to 1650. The second is refused with the server
            // message, and Cash stays the same.
            f.Resgatar();
            Esperar(() => f.conta.DiariaFeita);
            Assert.Equal(1650, f.conta.Cash);
            Assert.Equal("Recompensa resgatada!", f.aviso);
            f.Resgatar();
            Esperar(() => f.aviso != "Recompensa resgatada!");
            Assert.Equal("A recompensa de hoje já foi resgatada.", f.aviso);
            Assert.Equal(1650, f.conta.Cash);
        }
    }

    [Fact]
    public void PaginasDoSite_RecebemSlidesNoticiasEventosSpotsEGuildas()
    {
        using (MainForm f = new MainForm(Ini(Stub())))
        {
            Esperar(() => f.slides.Count > 0);
            Assert.Equal(2, f.slides.Count);
            Assert.NotNull(Program.Res(f.slides[0].Imagem));
            Assert.Equal(2, f.noticias.Count);
            Assert.Contains("Kanturu liberado", Textos(f.pNoticias));
            Assert.Equal(3, f.eventos.Count);
            Assert.True(f.eventos[0].At <= f.eventos[1].At && f.eventos[1].At <= f.eventos[2].At);
            Assert.Contains("começa em", Textos(f.pEventos));
            Assert.Equal(2, f.spots.Count);
            Assert.Contains("/move atlans", Textos(f.pSpots));
            Assert.Equal(new[] { "Fenix", "Lobos", "Dragões" }, f.guildas.Select(g => g.Nome));
            // Guild points use pt-BR thousands separators.
            Assert.Contains("12.500 pontos", Textos(f.pGuildas));
        }
    }

    [Fact]
    public void Eventos_ProximoInicioHojeOuAmanhaSeJaPassou()
    {
        DateTime agora = new DateTime(2026, 12, 15, 19, 0, 0);
        Assert.Equal(new DateTime(2026, 12, 15, 20, 30, 0), MainForm.Proximo("20:30", agora));
        Assert.Equal(new DateTime(2026, 12, 16, 9, 30, 0), MainForm.Proximo("09:30", agora));
    }
}
