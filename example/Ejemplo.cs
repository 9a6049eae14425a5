/*
 * A short example of the library: copies the files it is given into slice 1 of a card image,
 * user area 0, preparing that slice first when it is not prepared, then lists every slice with
 * its label and, for each prepared one, its files and free space.
 * Use: mono Ejemplo.exe IMAGE [FILE...]
 */
using System;
using System.IO;

namespace CpmSd.Ejemplo {
static class Programa {
	static int Main(string[] args) {
		if (args.Length == 0) { Console.Error.WriteLine("Use: Ejemplo.exe IMAGE [FILE...]"); return 2; }
		try {
			using (var f = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite))
			using (var t = new Tarjeta(f, f.Length / Tarjeta.SEC, args[0])) {
				bool prep; string etiqueta;
				if (args.Length > 1) {
					t.Etiqueta(1, out prep, out etiqueta);
					if (!prep) t.Preparar(1, "DATOS");
					Slice s = t.AbrirSlice(1);
					for (int i = 1; i < args.Length; i++) {
						// El nombre CP/M sale del de Windows: 8 caracteres y 3 de extensión.
						string ext = Slice.SugerirExtension(Path.GetExtension(args[i]));
						string nombre = Slice.Sugerir(Path.GetFileNameWithoutExtension(args[i])) + (ext == "" ? "" : "." + ext);
						s.Anadir(0, nombre, File.ReadAllBytes(args[i]), false);
						Console.WriteLine("{0} -> slice 1, user 0, {1}", args[i], nombre);
					}
				}
				for (int n = 0; n < t.Slices; n++) {
					t.Etiqueta(n, out prep, out etiqueta);
					Console.WriteLine("Slice {0}: {1}", n, prep ? etiqueta : "(not prepared)");
					if (!prep) continue;
					Slice s = t.AbrirSlice(n);
					foreach (ArchivoCpm a in s.Archivos)
						Console.WriteLine("  {0,2} {1,-12} {2,9} {3}{4}{5} {6}", a.Usuario, a.Nombre, a.Registros * 128,
							a.SoloLectura ? "R" : "-", a.Sistema ? "S" : "-", a.Archivado ? "A" : "-",
							a.Fecha == DateTime.MinValue ? "" : a.Fecha.ToString("yyyy-MM-dd HH:mm"));
					Console.WriteLine("  {0} KB free, {1} directory entries free", s.BytesLibres / 1024, s.EntradasLibres);
				}
			}
			return 0;
		} catch (ErrorCpm e) {
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}
}
}
