/*
 * Loads the Roboto font families and builds pixel-sized fonts that fall back to other families
 * when a weight or style is missing; the rest declares plain data holders for news, map spots,
 * events, characters, guilds, account details and slides. Carregar fills the shared family fields
 * once, and the font factories read them afterwards. If Carregar has not run, every factory falls
 * back to Segoe UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.IO;
using System.Media;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Web;

namespace Milezo
{
    internal static class Fontes
    {
        /// <summary>
        /// Holds the embedded fonts, and its Families list is matched by name once loading ends.
        /// </summary>
        private static readonly PrivateFontCollection pfc = new PrivateFontCollection();
        private static FontFamily regular, medium, black;
        public static void Carregar()
        {
            // On Mono the installed families are used by name. A missing family makes the
            // constructor throw, so the field stays null and the factories use their fallbacks.
            if (Program.Mono)
            {
                try { regular = new FontFamily("Roboto"); } catch { }
                try { medium = new FontFamily("Roboto Medium"); } catch { }
                try { black = new FontFamily("Roboto Black"); } catch { }
                return;
            }
            string[] lista = new string[] { "roboto400.ttf", "roboto500.ttf", "roboto700.ttf", "roboto900.ttf" };
            foreach (string rec in lista)
                try
                {
                    Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(rec);
                    // A resource that is not embedded is skipped, leaving that weight to the
                    // fallbacks.
                    if (res == null) continue;
                    byte[] bytes = new byte[res.Length];
                    using (res) res.Read(bytes, 0, bytes.Length);
                    // AddMemoryFont takes a pointer, so the bytes are copied into unmanaged memory
                    // first.
                    IntPtr ptr = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, ptr, bytes.Length);
                    pfc.AddMemoryFont(ptr, bytes.Length);
                }
                catch (Exception e) { Program.LogError(e); }
            // Only these three exact names are kept, and other loaded families are ignored.
            foreach (FontFamily f in pfc.Families)
            {
                if (f.Name == "Roboto") regular = f;
                else if (f.Name == "Roboto Medium") medium = f;
                else if (f.Name == "Roboto Black") black = f;
            }
        }
        /// <summary>
        /// Tries the requested style, then Regular in the same family, then the fallback family at
        /// the requested style. For example, Bold(14) with no Roboto gives Segoe UI Bold at 14
        /// pixels.
        /// </summary>
        static Font Nova(FontFamily f, float sz, FontStyle st, string reserva)
        {
            if (f != null)
            {
                if (f.IsStyleAvailable(st)) return new Font(f, sz, st, GraphicsUnit.Pixel);
                if (f.IsStyleAvailable(FontStyle.Regular)) return new Font(f, sz, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            return new Font(reserva, sz, st, GraphicsUnit.Pixel);
        }
        /// <summary>
        /// The Black family carries its weight in the family itself, so it is asked for Regular;
        /// without it, bold Roboto stands in.
        /// </summary>
        public static Font Black(float sz) { return black != null ? Nova(black, sz, FontStyle.Regular, "Segoe UI") : Nova(regular, sz, FontStyle.Bold, "Segoe UI"); }
        public static Font Bold(float sz) { return Nova(regular, sz, FontStyle.Bold, "Segoe UI"); }
        /// <summary>
        /// Without Roboto Medium it uses regular Roboto, and only if that is missing too does it
        /// use Segoe UI Semibold.
        /// </summary>
        public static Font Medium(float sz) { return medium != null ? Nova(medium, sz, FontStyle.Regular, "Segoe UI") : Nova(regular, sz, FontStyle.Regular, "Segoe UI Semibold"); }
        public static Font Texto(float sz) { return Nova(regular, sz, FontStyle.Regular, "Segoe UI"); }
    }
    internal class NewsItem { public string Title, Date, Text, Url, Cat; }
    internal class SpotItem { public string Band, Tip, Map, Move, Monsters, Diff; public int X, Y, Level; }
    internal class EventItem { public string Key, Name, Type, Reward, Time, Img; public DateTime At; public Color Color; }
    internal class CharItem { public string Nome, Classe, Mapa, Guild; public int Cod, Nivel, Resets, MResets, Pontos, X, Y; public bool Online, Pk; }
    internal class GuildItem { public string Nome, Mestre; public long Pontos; public int Membros; }
    internal class ContaInfo
    {
        public string Nome, Vip, VipAte, CriadaEm, UltimoAcesso, RankNome; public bool EmailOk, Online, TemDiaria, DiariaFeita, JogouHoje;
        /// <summary>
        /// Premios and Chars start empty, so readers get an empty collection rather than null until
        /// they are replaced.
        /// </summary>
        public long Cash, Gold, Goblin; public int TotalResets, RankGeral, RankClasse, DiaAtual; public int[] Premios = new int[0];
        public List<CharItem> Chars = new List<CharItem>();
    }
    internal class Slide { public string Titulo, Destaque, Linha, LinhaOuro, Botao, Imagem; public Action Acao; }
}
