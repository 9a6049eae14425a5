/*
 * Tests of Idioma: switching between English and Spanish, the choice kept in the current user's
 * registry key for the next start, and translations that keep their placeholders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CpmSd;
using Microsoft.Win32;
using Xunit;
using static Tarjetas;

public class IdiomaTests {
	const BindingFlags PRIVADO = BindingFlags.NonPublic | BindingFlags.Static;

	[Fact]
	public void EligeElIdiomaYLoGuardaParaLaProximaVez() {
		try {
			Idioma.Elegir("es");
			// Elegir takes effect at once: the next refusal already comes in Spanish.
			Assert.Equal("Ese slice no existe.", Assert.Throws<ErrorCpm>(() => Abrir(Nueva(1)).AbrirSlice(5)).Message);
			string clave = (string)typeof(Idioma).GetField("CLAVE", PRIVADO).GetValue(null);
			// The choice is stored under the key named by the private CLAVE field, as the value
			// Language.
			using (RegistryKey k = Registry.CurrentUser.OpenSubKey(clave))
				Assert.Equal("es", k.GetValue("Language"));
			Idioma.Actual = "en";
			// Running the static constructor again reloads the stored choice over the English set
			// in memory.
			typeof(Idioma).TypeInitializer.Invoke(null, null);
			Assert.Equal("es", Idioma.Actual);
			Idioma.Elegir("fr");
			// An unknown language leaves the English text as it is.
			Assert.Equal("That slice does not exist.", Idioma.T("That slice does not exist."));
		} finally {
			// Goes back to English both in memory and in the registry, since the other tests
			// compare English messages.
			Idioma.Elegir("en");
		}
	}

	[Fact]
	public void CadaTraduccionConservaSusHuecos() {
		var es = (Dictionary<string, string>)typeof(Idioma).GetField("ES", PRIVADO).GetValue(null);
		foreach (var par in es)
			Assert.Equal(Huecos(par.Key), Huecos(par.Value));
	}

	static string Huecos(string texto) {
		// Placeholders such as {0} or {2,9} and each '|' are sorted, so a translation may reorder
		// them but not drop or add one: "{1} of {0}" gives "{0} {1}".
		return string.Join(" ", Regex.Matches(texto, @"\{\d+[^}]*\}|\|").Cast<Match>().Select(m => m.Value).OrderBy(h => h));
	}
}
