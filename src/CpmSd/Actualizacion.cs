/*
 * Updates slice 0 of a card from a system package, an image of a slice whose first 16 KB is the
 * boot area. Planear opens the package as a slice on an in-memory card and compares it file by
 * file with the disk, tallying space so that a package that would not fit is refused before
 * anything is written. Aplicar plans again, rewrites only the changed files with CPM3.SYS last,
 * then writes the boot area, keeping the card's own bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CpmSd {

/// <summary>Actualización del sistema de la tarjeta a partir de un paquete, sin tocar los
/// ficheros de configuración.</summary>
public static class Actualizacion {
	private const int RES_BYTES = 16384;
	private const int NSLICES   = 28;

	/// <summary>Zona de la marca del disco, que se conserva.</summary>
	private const int MARCA = 480, FIN_MARCA = 504;

	/// <summary>La rebanada del <paramref name="sistema"/>: ficheros y disco de datos en memoria.</summary>
	private static Slice Paquete(byte[] sistema) {
		// The in-memory card is 2048 sectors before the slice plus the 16384 sectors of slice 0.
		long total = Tarjeta.INICIO + Tarjeta.SECTORES_SLICE;
		var datos = new byte[total * Tarjeta.SEC];
		// Writes the first MBR partition entry, starting at sector 2048 and 16384 sectors long,
		// and the boot signature at bytes 510 and 511.
		datos[450] = 0x2E; datos[452] = 0; datos[453] = 0;
		BitConverter.GetBytes((uint)Tarjeta.INICIO).CopyTo(datos, 454);
		BitConverter.GetBytes((uint)Tarjeta.SECTORES_SLICE).CopyTo(datos, 458);
		datos[510] = 0x55; datos[511] = 0xAA;
		// At most one whole slice (8 MB) is copied, and a shorter package leaves the
		// rest zero.
		Array.Copy(sistema, 0, datos, Tarjeta.INICIO * Tarjeta.SEC, Math.Min(sistema.Length, Tarjeta.SECTORES_SLICE * Tarjeta.SEC));
		return new Tarjeta(new MemoryStream(datos), total, "SYSTEM.IMG").AbrirSlice(0);
	}

	private static bool Conservar(string nombre) {
		// Exact, case-sensitive match against CONSERVAR.
		return Array.IndexOf(CONSERVAR, nombre) >= 0;
	}

	private static bool Iguales(byte[] a, byte[] b) {
		if (a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
		return true;
	}

	/// <summary>Arranque nuevo: el del paquete, conservando los bytes propios de la tarjeta
	/// (28, 29 y la marca). <paramref name="cambia"/> dice si difiere del actual.</summary>
	private static byte[] ArranqueNuevo(Tarjeta t, byte[] sistema, out bool cambia) {
		// Reads the 32 reserved sectors, 16384 bytes, so both arrays have the same length for the
		// comparison.
		byte[] viejo = t.Leer(Tarjeta.INICIO, Slice.RESERVADOS);
		var nuevo = new byte[RES_BYTES];
		// The package must hold at least 16384 bytes, or the copy throws.
		Array.Copy(sistema, nuevo, RES_BYTES);
		nuevo[NSLICES] = viejo[NSLICES];
		nuevo[29] = viejo[29];
		// Bytes 480 to 503 are kept from the card.
		Array.Copy(viejo, MARCA, nuevo, MARCA, FIN_MARCA - MARCA);

		cambia = !Iguales(viejo, nuevo);
		return nuevo;
	}

	private static List<ArchivoCpm> Orden(Slice paquete) {
		var archivos = new List<ArchivoCpm>(paquete.Archivos);
		// El CPM3.SYS va el último
		archivos.Sort(delegate(ArchivoCpm x, ArchivoCpm y) {
			int kx = (x.Nombre == "CPM3.SYS") ? 1 : 0, ky = (y.Nombre == "CPM3.SYS") ? 1 : 0;
			return (kx == ky) ? string.CompareOrdinal(x.Nombre, y.Nombre) : kx - ky;
		});
		return archivos;
	}

	public static PlanActualizacion Planear(Tarjeta t, byte[] sistema) {
		var disco = t.AbrirSlice(0);
		Slice paquete = Paquete(sistema);
		var plan = new PlanActualizacion();
		ArranqueNuevo(t, sistema, out plan.CambiaArranque);
		int libres = disco.BloquesLibres, entradas = disco.EntradasLibres;
		foreach (ArchivoCpm a in Orden(paquete)) {
			ArchivoCpm viejo = disco.Buscar(a.Usuario, a.Nombre);
			// A kept file is skipped only if the disk already has it; otherwise it is added like
			// any other.
			if (viejo != null && Conservar(a.Nombre)) { plan.Conservados.Add(a.Nombre); continue; }
			if (viejo != null && viejo.Sistema == a.Sistema && viejo.SoloLectura == a.SoloLectura &&
					Iguales(disco.Extraer(viejo, false), paquete.Extraer(a, false))) {
				plan.Iguales.Add(a.Nombre); continue;
			}
			int bloques = a.Bloques;
			// Eight pointers per entry, as in Slice; for example, 10 blocks need 2 entries.
			int necent  = Math.Max(1, (bloques + 7) / 8);
			if (bloques > libres)
				throw new ErrorCpm(string.Format(Idioma.T("Not enough space in slice {0} for {1}: {2} KB are needed and {3} KB are free."), 0, a.Nombre, bloques * (Slice.BLOQUE / 1024), libres * (Slice.BLOQUE / 1024)));
			// The replaced file's entries count as available, as in Slice.Anadir.
			if (necent > entradas + ((viejo != null) ? viejo.Entradas.Count : 0))
				throw new ErrorCpm(string.Format(Idioma.T("The directory of slice {0} is full."), 0));
			// Running tally: the old file's blocks and entries are returned and the new ones
			// taken, so the files are checked in the same order Aplicar writes them.
			libres  += ((viejo != null) ? viejo.Bloques : 0) - bloques;
			entradas += ((viejo != null) ? viejo.Entradas.Count : 0) - necent;
			plan.Cambian.Add(a.Nombre);
		}
		return plan;
	}

	/// <summary>Aplica el plan: reescribe los ficheros que cambian, el CPM3.SYS el último, y
	/// después el arranque.</summary>
	public static PlanActualizacion Aplicar(Tarjeta t, byte[] sistema, Action<int, string> avance) {
		PlanActualizacion plan = Planear(t, sistema);
		Slice disco = t.AbrirSlice(0), paquete = Paquete(sistema);
		// The boot step counts as one more step; with 3 files, progress reports 0, 25, 50, then 75
		// for the boot, then 100.
		int hecho = 0, n = plan.Cambian.Count + 1;
		foreach (ArchivoCpm a in Orden(paquete)) {
			if (!plan.Cambian.Contains(a.Nombre)) continue;
			avance(hecho * 100 / n, a.Nombre);
			// Forced, so read-only files are replaced; the package's stamp is kept, or the current
			// time is used when it has none.
			disco.Anadir(a.Usuario, a.Nombre, paquete.Extraer(a, false), a.Sistema,
				a.SoloLectura, true, (a.Fecha != DateTime.MinValue) ? a.Fecha : DateTime.Now);
			hecho++;
		}
		if (plan.CambiaArranque) {
			avance(hecho * 100 / n, "boot");
			bool cambiaD;
			byte[] arranque = ArranqueNuevo(t, sistema, out cambiaD);
			// Sectors 1 to 31 are written first and sector 0 last, so the first sector of the boot
			// area changes only after the rest is in place.
			t.Escribir(Tarjeta.INICIO + 1, arranque, Tarjeta.SEC, Slice.RESERVADOS - 1);
			t.Escribir(Tarjeta.INICIO, arranque, 0, 1);
		}
		avance(100, null);
		return plan;
	}

	/// <summary>
	/// User files kept when they already exist on the card.
	/// </summary>
	private static readonly string[] CONSERVAR = { "PROFILE.SUB", "CPM.KEY" };
}
}
