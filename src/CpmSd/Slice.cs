/*
 * Reads and edits one CP/M slice of a card. Releer loads the 32 KB directory into memory, groups
 * its 32-byte entries into ArchivoCpm objects by user and name, and counts free blocks and
 * entries. Reading follows a file's entries in logical-extent order. Every change edits the
 * in-memory directory, writes only the touched 512-byte sectors back through Tarjeta, then calls
 * Releer so that Archivos, the free counts and the used-block map match the card again. Date
 * stamps live in every fourth entry, which holds the stamps of the three entries before it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CpmSd {
/// <summary>Una reserva CP/M es una rebanada de 16384 sectores.</summary>
public class Slice {
	/// <summary>
	/// Reserved sectors before the directory; 32 reserved sectors plus 2044 blocks of 8 sectors
	/// fill the 16384-sector slice exactly.
	/// </summary>
	public const int RESERVADOS  = 32;
	/// <summary>Bytes de una entrada de directorio.</summary>
	public const int BYTES_ENTRADA = 32;
	/// <summary>
	/// 64 sectors of 512 bytes hold 1024 entries of 32 bytes.
	/// </summary>
	public const int SECTORES_DIR = 64;
	public const int ENTRADAS    = 1024;
	/// <summary>
	/// Bytes per allocation block, that is 8 sectors of 512 bytes.
	/// </summary>
	public const int BLOQUE      = 4096;
	private const int SEC_BLOQUE = 8;
	/// <summary>Bloques del directorio.</summary>
	public const int BLOQUES_DIR = 8;
	/// <summary>Último bloque asignable.</summary>
	public const int DSM = 2043;
	/// <summary>
	/// Each entry holds 8 little-endian 16-bit block numbers, where 0 means no block.
	/// </summary>
	private const int PUNTEROS   = 8;
	/// <summary>
	/// With 8 pointers of 4 KB, one entry covers 256 records, which is two logical extents of 128
	/// records.
	/// </summary>
	private const int EXM        = 1;

	/// <summary>Signos admitidos en un nombre además de letras y cifras.</summary>
	private const string VALIDOS  = "!#$%&'()-@^_`{}~";

	/// <summary>
	/// Each method works on this card and on the directory bytes loaded from it.
	/// </summary>
	private readonly Tarjeta t;
	public readonly int Numero;
	/// <summary>
	/// First absolute sector of the slice: 2048 + n × 16384, so slice 2 starts at 34816.
	/// </summary>
	private readonly long base_;
	/// <summary>
	/// In-memory copy of the directory; it is null until a prepared slice is read.
	/// </summary>
	private byte[] dir;
	/// <summary>
	/// One flag per block, 0..DSM; blocks 0 to 7 are always set because the directory occupies
	/// them.
	/// </summary>
	private bool[] usado;

	/// <summary>
	/// Rebuilt with new objects by every Releer, so references taken before a change no longer
	/// match the card.
	/// </summary>
	public List<ArchivoCpm> Archivos;
	public int BloquesLibres, EntradasLibres;
	public bool Preparado;

	internal Slice(Tarjeta t, int n) {
		this.t = t;
		Numero = n;
		base_  = Tarjeta.INICIO + n * Tarjeta.SECTORES_SLICE;
		Releer();
	}

	/// <summary>
	/// For example, 100 free blocks give 409600 bytes.
	/// </summary>
	public long BytesLibres { get { return (long)BloquesLibres * BLOQUE; } }

	/// <summary>Sector absoluto del bloque <paramref name="b"/> dentro de esta rebanada.</summary>
	private long SectorBloque(int b) { return base_ + RESERVADOS + (long)b * SEC_BLOQUE; }

	/// <summary>
	/// Reloads everything from the card; an unprepared slice leaves an empty list and zero counts.
	/// </summary>
	public void Releer() {
		bool prep; string etiqueta;
		t.Etiqueta(Numero, out prep, out etiqueta);
		Preparado = prep;
		Archivos  = new List<ArchivoCpm>();
		BloquesLibres = EntradasLibres = 0;
		if (!prep) return;

		dir = t.Leer(base_ + RESERVADOS, SECTORES_DIR);
		usado = new bool[DSM + 1];
		// Blocks 0..7 hold the directory, so they are never handed out.
		for (int i = 0; i <= BLOQUES_DIR - 1; i++) usado[i] = true;

		var mapa = new Dictionary<string, ArchivoCpm>();
		// Entries with the same user, name and extension are extents of one file; the attributes
		// are taken from the first of them by index.
		for (int e = 0; e < ENTRADAS; e++) {
			int o = e * BYTES_ENTRADA;
			byte u = dir[o];
			if (u == 0xE5) { EntradasLibres++; continue; }
			// User values above 15 are the label (32) or the date headers (0x21), not file
			// entries.
			if (u > 15) continue;                      // etiqueta o cabecero de fechas
			string nom = Texto(o + 1, 8), ext = Texto(o + 9, 3);
			string clave = u + ":" + nom + "." + ext;
			ArchivoCpm a;
			if (!mapa.TryGetValue(clave, out a)) {
				a = new ArchivoCpm();
				a.Usuario = u; a.Base = nom; a.Extension = ext;
				a.SoloLectura = (dir[o + 9] & 0x80) != 0;
				a.Sistema     = (dir[o + 10] & 0x80) != 0;
				a.Archivado   = (dir[o + 11] & 0x80) != 0;
				mapa[clave] = a;
				Archivos.Add(a);
			}
			a.Entradas.Add(e);
			for (int p = 0; p < PUNTEROS; p++) {
				int b = BitConverter.ToUInt16(dir, o + 16 + p * 2);
				if (b == 0) continue;
				// A pointer past DSM would index outside usado, so the whole read is refused.
				if (b > DSM)                           // bloque fuera de la rebanada
					throw new ErrorCpm(string.Format(Idioma.T("The directory of slice {0} looks damaged: read-only recommended."), Numero));
				usado[b] = true;
				// Counts the blocks that are referenced, not the bytes, so Bloques × 4096 is the
				// space the file takes.
				a.Bloques++;
			}
		}

		foreach (ArchivoCpm a in Archivos) {
			// Entries are ordered by logical extent, so Extraer reads the blocks in file order
			// whatever their directory positions.
			a.Entradas.Sort(delegate(int x, int y) { return Logica(x).CompareTo(Logica(y)); });
			// la última entrada da el número de registros
			int ult = a.Entradas[a.Entradas.Count - 1];
			// Size is the last extent's number × 128 plus its record count; for example, logical
			// extent 2 with byte 15 = 44 gives 300 records.
			a.Registros = Logica(ult) * 128 + dir[ult * BYTES_ENTRADA + 15];
			// las fechas están en el cabecero del grupo de la primera entrada
			int ent = a.Entradas[0], l3 = ent | 3;
			if (dir[l3 * BYTES_ENTRADA] == 0x21) {
				int p = l3 * BYTES_ENTRADA + 1 + (ent & 3) * 10;
				DateTime c = LeerSello(dir, p + 4), m = LeerSello(dir, p);
				// The stamp at offset +4 is preferred, and the one at +0 is used only when the
				// first is empty.
				a.Fecha = (c != DateTime.MinValue) ? c : m;
			}
		}
		Archivos.Sort(delegate(ArchivoCpm x, ArchivoCpm y) { return string.CompareOrdinal(x.Nombre, y.Nombre); });
		// Free space only counts blocks from 8 to DSM that no entry references.
		for (int b = BLOQUES_DIR; b <= DSM; b++) if (!usado[b]) BloquesLibres++;
	}

	// Días desde el 31-dic-77 (0=31-dic-77, 1=1-ene-78), little-endian.
	private static readonly DateTime DIA0 = new DateTime(1977, 12, 31);

	/// <summary>
	/// Day count is little-endian, while the hour and minute are BCD; for example, bytes 01 00 14
	/// 05 give 1 Jan 1978 14:05.
	/// </summary>
	internal static DateTime LeerSello(byte[] d, int p) {
		int dias = d[p] | (d[p+1] << 8);
		int h = (d[p+2] >> 4) * 10 + (d[p+2] & 0x0F);
		int m = (d[p+3] >> 4) * 10 + (d[p+3] & 0x0F);
		// Day 0 or an out-of-range BCD value means no stamp, reported as DateTime.MinValue.
		if (dias == 0 || h > 23 || m > 59) return DateTime.MinValue;  // sin sello
		return DIA0.AddDays(dias).AddHours(h).AddMinutes(m);
	}

	internal static void PonSello(byte[] d, int p, DateTime f) {
		int dias = (int)(f.Date - DIA0).TotalDays;
		// Dates before 1 Jan 1978 or beyond 65535 days cannot be stored, so they are written as an
		// empty stamp.
		if (dias < 1 || dias > 65535) { for (int i = 0; i < 4; i++) d[p + i] = 0; return; }
		d[p] = (byte)dias; d[p+1] = (byte)(dias >> 8);
		d[p+2] = (byte)((f.Hour / 10) << 4 | f.Hour % 10);
		d[p+3] = (byte)((f.Minute / 10) << 4 | f.Minute % 10);
	}

	/// <summary>Directorio de 32 KB (1024 x 32) de un disco recién hecho. El argumento
	/// <paramref name="nombre"/> es la etiqueta y <paramref name="fecha"/> el sello de los
	/// campos de fecha y hora del cabecero de etiqueta.</summary>
	public static byte[] DirectorioVacio(string nombre, DateTime fecha) {
		// Entry 0 becomes the label, entries 3, 7, 11 and onward become zeroed date headers, and
		// all others stay free.
		var d = new byte[ENTRADAS * BYTES_ENTRADA];
		// Todas las entradas libres…
		for (int i = 0; i < d.Length; i++) d[i] = 0xE5;
		// …menos los cabeceros de fecha, uno de cada cuatro
		for (int e = 3; e < ENTRADAS; e += 4) {
			d[e * BYTES_ENTRADA] = 0x21;
			for (int i = 1; i < BYTES_ENTRADA; i++) d[e * BYTES_ENTRADA + i] = 0;
		}
		d[0] = 0x20;
		// The label is upper-cased, space-padded and cut to 11 characters; null counts as empty.
		byte[] nom = Encoding.ASCII.GetBytes((nombre ?? "").ToUpperInvariant().PadRight(11).Substring(0, 11));
		Array.Copy(nom, 0, d, 1, 11);
		d[12] = 49;
		d[13] = d[14] = d[15] = 0;
		for (int i = 16; i < 24; i++) d[i] = 0x20;
		// The same date goes into both stamp fields of the label, at bytes 24 and 28.
		PonSello(d, 24, fecha);
		PonSello(d, 28, fecha);
		return d;
	}

	/// <summary>
	/// The low 5 bits of byte 12 plus byte 14 × 32 give the extent number; for example, 3 and 1
	/// give 35.
	/// </summary>
	private int Logica(int e) {
		int o = e * BYTES_ENTRADA;
		return (dir[o + 12] & 0x1F) + dir[o + 14] * 32;
	}

	private string Texto(int pos, int n) {
		var s = new StringBuilder();
		// Bit 7 of a name byte carries an attribute, so it is masked off before the byte becomes a
		// character.
		for (int i = 0; i < n; i++) s.Append((char)(dir[pos + i] & 0x7F));
		return s.ToString().TrimEnd(' ');
	}

	/// <summary>Lee un archivo entero, siguiendo sus extensiones. Si
	/// <paramref name="quitarRelleno"/> es cierto, quita los CTRL-Z del final del último
	/// registro.</summary>
	public byte[] Extraer(ArchivoCpm a, bool quitarRelleno) {
		// The buffer is sized from the record count, so the last block is copied only up to that
		// size.
		var d = new byte[a.Registros * 128];
		int pos = 0;
		foreach (int e in a.Entradas) {
			int o = e * BYTES_ENTRADA;
			for (int p = 0; p < PUNTEROS && pos < d.Length; p++) {
				int b = BitConverter.ToUInt16(dir, o + 16 + p * 2);
				int n = Math.Min(BLOQUE, d.Length - pos);
				if (b != 0) {
					byte[] datos = t.Leer(SectorBloque(b), SEC_BLOQUE);
					Array.Copy(datos, 0, d, pos, n);
				}
				// Position still advances over a zero pointer, so the gap reads as zeros.
				pos += n;                         // un agujero lee como ceros
			}
		}
		if (!quitarRelleno || d.Length == 0) return d;
		int fin = d.Length;
		while (fin > d.Length - 128 && d[fin - 1] == 26) fin--;   // CTRL-Z sólo en el último registro
		var corto = new byte[fin];
		Array.Copy(d, corto, fin);
		return corto;
	}

	public ArchivoCpm Buscar(int usuario, string nombre) {
		// Linear search with an exact, case-sensitive match on Nombre within one user area.
		foreach (ArchivoCpm a in Archivos) if (a.Usuario == usuario && a.Nombre == nombre) return a;
		return null;
	}

	/// <summary>¿Parece un directorio CP/M?</summary>
	internal static bool DirectorioValido(byte[] d) {
		// The buffer must hold at least 1024 × 32 bytes.
		for (int e = 0; e < ENTRADAS; e++) {
			int o = e * BYTES_ENTRADA;
			byte u = d[o];
			// Free entries, the label and date headers are accepted without further checks.
			if (u == 0xE5 || u == 0x20 || u == 0x21) continue;
			if (u > 31) return false;
			// User values 16 to 31 pass unchecked; only user areas 0 to 15 have their names and
			// pointers checked.
			if (u <= 15) {                       // entrada de un fichero: nombre imprimible
				for (int i = 1; i <= 11; i++) if ((d[o + i] & 0x7F) < 0x20) return false;
				for (int p = 0; p < PUNTEROS; p++)
					if (BitConverter.ToUInt16(d, o + 16 + p * 2) > DSM) return false;
			}
		}
		return true;
	}

	public static bool LetraValida(char c) {
		if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) return true;
		return VALIDOS.IndexOf(c) >= 0;
	}

	/// <summary>Parte un nombre en base y extensión; rechaza lo que CP/M no admitiría.</summary>
	public static void Partir(string nombre, out string b, out string x) {
		nombre = nombre.ToUpperInvariant();
		// The split is at the last dot, so "A.B.C" keeps "A.B" as the base and is then refused for
		// the dot.
		int punto = nombre.LastIndexOf('.');
		b = (punto < 0) ? nombre : nombre.Substring(0, punto);
		x = (punto < 0) ? "" : nombre.Substring(punto + 1);
		if (b.Length == 0 || b.Length > 8 || x.Length > 3)
			throw new ErrorCpm(Idioma.T("A name has up to 8 characters and an extension of up to 3."));
		foreach (char c in b + x)
			if (!LetraValida(c))
				throw new ErrorCpm(string.Format(Idioma.T("The character '{0}' cannot be used in a CP/M name."), c));
	}

	/// <summary>Nombre válido para una rebanada (en la etiqueta).</summary>
	internal static string ComprobarNombreSlice(string nombre) {
		nombre = (nombre ?? "").Trim().ToUpperInvariant();
		// An empty name passes, since only length and characters are checked.
		if (nombre.Length > 16)
			throw new ErrorCpm(Idioma.T("A slice name has up to 16 characters."));
		foreach (char c in nombre)
			if (!LetraValida(c))
				throw new ErrorCpm(string.Format(Idioma.T("The character '{0}' cannot be used in a slice name."), c));
		return nombre;
	}

	/// <summary>Escribe un nombre de 11 caracteres (8+3) en la posición indicada de una entrada.</summary>
	private void PonNombre(int p, string b, string x) {
		// Writes plain characters, so the attribute bits in bytes 9 to 11 are cleared; callers
		// that need them set them again afterwards.
		string p11 = b.PadRight(8) + x.PadRight(3);
		for (int i = 0; i < 11; i++) dir[p + 1 + i] = (byte)p11[i];
	}

	/// <summary>Graba en la tarjeta los sectores del directorio que contienen las entradas
	/// dadas.</summary>
	private void GrabarDir(IEnumerable<int> entradas) {
		var sectores = new SortedSet<int>();
		// Sixteen entries share a 512-byte sector; for example, entry 37 is in sector 2. SortedSet
		// writes each sector once, in order.
		foreach (int e in entradas) sectores.Add(e * BYTES_ENTRADA / Tarjeta.SEC);
		foreach (int s in sectores) t.Escribir(base_ + RESERVADOS + s, dir, s * Tarjeta.SEC, 1);
	}

	/// <summary>Añade un archivo; uno del mismo nombre se reemplaza.</summary>
	public void Anadir(int usuario, string nombre, byte[] datos, bool sistema) {
		Anadir(usuario, nombre, datos, sistema, false, false, DateTime.Now);
	}
	public void Anadir(int usuario, string nombre, byte[] datos, bool sistema, DateTime fecha) {
		Anadir(usuario, nombre, datos, sistema, false, false, fecha);
	}

	internal void Anadir(int usuario, string nombre, byte[] datos,
			bool sistema, bool soloLectura, bool forzar, DateTime fecha) {
		// Needs Releer to have found the slice prepared, since dir and usado are only loaded then.
		if (!Preparado) throw new ErrorCpm(Idioma.T("That slice is not prepared."));
		if (usuario < 0 || usuario > 15) throw new ErrorCpm(Idioma.T("User areas go from 0 to 15."));
		string b, x;
		Partir(nombre, out b, out x);
		nombre = (x == "") ? b : b + "." + x;

		// Un archivo con el mismo nombre se reemplaza, salvo si es de sólo lectura y no se
		// fuerza.
		ArchivoCpm viejo = Buscar(usuario, nombre);
		if (viejo != null && viejo.SoloLectura && !forzar)
			throw new ErrorCpm(string.Format(Idioma.T("{0} is read-only."), nombre));

		// Rounds up; for example, 5000 bytes give 40 records, 2 blocks and 1 entry. An empty file
		// still takes one entry.
		int registros = (datos.Length + 127) / 128;
		int nbloq = (datos.Length + BLOQUE - 1) / BLOQUE;
		int necent = Math.Max(1, (nbloq + PUNTEROS - 1) / PUNTEROS);
		// The old file's entries can be reused, so they count as available here; the block check
		// only counts blocks that are free now.
		int entlibres = EntradasLibres + ((viejo != null) ? viejo.Entradas.Count : 0);
		if (nbloq > BloquesLibres)
			throw new ErrorCpm(string.Format(Idioma.T("Not enough space in slice {0} for {1}: {2} KB are needed and {3} KB are free."), Numero, nombre, nbloq * (BLOQUE / 1024), BloquesLibres * (BLOQUE / 1024)));
		if (necent > entlibres)
			throw new ErrorCpm(string.Format(Idioma.T("The directory of slice {0} is full."), Numero));

		// Bloques libres, saltándose los 8 del directorio.
		var blq = new List<int>();
		// Takes the lowest-numbered free blocks; the old file's blocks are still marked used, so
		// the new data never lands on them.
		for (int b2 = BLOQUES_DIR; b2 <= DSM && blq.Count < nbloq; b2++)
			if (!usado[b2]) blq.Add(b2);

		// Los datos al sitio primero; si falla la escritura el directorio no se toca.
		var bloque = new byte[BLOQUE];
		for (int i = 0; i < blq.Count; i++) {
			// The unused tail of the last block is filled with byte 26, which is the padding
			// Extraer can strip.
			for (int j = 0; j < BLOQUE; j++) bloque[j] = 0x1A;       // relleno CTRL-Z
			int n = Math.Min(BLOQUE, datos.Length - i * BLOQUE);
			Array.Copy(datos, i * BLOQUE, bloque, 0, n);
			t.Escribir(SectorBloque(blq[i]), bloque, 0, SEC_BLOQUE);
		}

		var ent = new List<int>();
		// New entries come from free slots first; the old file's entries fill any shortfall, in
		// its logical order.
		for (int e = 0; e < ENTRADAS && ent.Count < necent; e++)
			if (dir[e * BYTES_ENTRADA] == 0xE5) ent.Add(e);
		// las entradas del archivo viejo que sobren se marcan libres al final

		var libres = new List<int>();
		if (viejo != null)
			foreach (int e in viejo.Entradas) {
				if (ent.Count < necent) ent.Add(e); else libres.Add(e);
			}
		int restantes = registros;
		for (int i = 0; i < necent; i++) {
			int o = ent[i] * BYTES_ENTRADA;
			// The entry is cleared, so its archive bit (bit 7 of byte 11) ends up off.
			for (int j = 0; j < BYTES_ENTRADA; j++) dir[o + j] = 0;
			dir[o] = (byte)usuario;
			PonNombre(o, b, x);
			if (soloLectura) dir[o + 9] |= 0x80;
			if (sistema) dir[o + 10] |= 0x80;

			int r = Math.Min(restantes, 128 * (EXM + 1));
			int l = i * 2, cuenta = 0;
			// Each entry spans two logical extents. With 300 records, entry 0 gets l=1 and count
			// 128, and entry 1 gets l=2 and count 44, which Releer reads back as 2×128+44.
			if (r > 0) { l += (r - 1) / 128; cuenta = r - (((r - 1) / 128) * 128); }
			dir[o + 12] = (byte)(l & 0x1F);
			dir[o + 14] = (byte)(l >> 5);
			dir[o + 15] = (byte)cuenta;
			for (int p = 0; p < PUNTEROS; p++) {
				int k = i * PUNTEROS + p;
				// Pointers past the last block stay 0.
				int bl = (k < blq.Count) ? blq[k] : 0;
				dir[o + 16 + p * 2] = (byte)bl;
				dir[o + 17 + p * 2] = (byte)(bl >> 8);
			}
			restantes -= r;
		}
		// Old entries the new file does not need are freed; their blocks become free at the next
		// Releer.
		foreach (int e in libres) dir[e * BYTES_ENTRADA] = 0xE5;

		// Los sellos de fecha de las entradas tocadas se limpian; la primera lleva la fecha.
		var afectados = new List<int>(ent);
		afectados.AddRange(libres);
		// Clears the stamp slots of every touched entry, including freed ones, so stale dates do
		// not carry over.
		foreach (int e in afectados) {
			int l3 = e | 3, o = l3 * BYTES_ENTRADA;
			if (dir[o] != 0x21) continue;
			int p = o + 1 + (e & 3) * 10;
			for (int i = 0; i < 10; i++) dir[p + i] = 0;
			// Only the first entry gets the date; DateTime.MinValue leaves the slot cleared.
			if (e == ent[0] && fecha != DateTime.MinValue) {
				PonSello(dir, p, fecha);
				PonSello(dir, p + 4, fecha);
			}
		}
		GrabarDir(ent);
		GrabarDir(libres);
		// Re-reading recomputes the used-block map, the free counts and Archivos from the written
		// directory.
		Releer();
	}

	/// <summary>Borra un archivo: sólo su tabla, que es lo que ve CP/M.</summary>
	public void Borrar(ArchivoCpm a) {
		if (a.SoloLectura)
			throw new ErrorCpm(string.Format(Idioma.T("{0} is read-only."), a.Nombre));
		// Only the entries are marked free; the data blocks stay on the card and count as free
		// after Releer.
		foreach (int e in a.Entradas) dir[e * BYTES_ENTRADA] = 0xE5;
		GrabarDir(a.Entradas);
		Releer();
	}

	/// <summary>Renombra un archivo, conservando sus atributos.</summary>
	public void Renombrar(ArchivoCpm a, string nombre) {
		string b, x;
		Partir(nombre, out b, out x);
		nombre = (x == "") ? b : b + "." + x;
		// Upper-casing happens in Partir, so "a.txt" for a file named A.TXT is a no-op.
		if (a.Nombre == nombre) return;
		if (Buscar(a.Usuario, nombre) != null)
			throw new ErrorCpm(string.Format(Idioma.T("{0} already exists."), nombre));
		foreach (int e in a.Entradas) {
			int o = e * BYTES_ENTRADA;
			// Attribute bits are saved before PonNombre clears them, then put back on the new
			// characters.
			byte f9 = dir[o + 9], f10 = dir[o + 10], f11 = dir[o + 11];
			PonNombre(o, b, x);
			dir[o + 9] |= (byte)(f9 & 0x80);
			dir[o + 10] |= (byte)(f10 & 0x80);
			dir[o + 11] |= (byte)(f11 & 0x80);
		}
		GrabarDir(a.Entradas);
		Releer();
	}

	/// <summary>Cambia los atributos de solo lectura y sistema de un archivo.</summary>
	public void Atributos(ArchivoCpm a, bool soloLectura, bool sistema) {
		foreach (int e in a.Entradas) {
			int o = e * BYTES_ENTRADA;
			// The name character in the low 7 bits is kept, and only bit 7 is replaced; byte 11 is
			// left as it is.
			dir[o + 9]  = (byte)((dir[o + 9]  & 0x7F) | (soloLectura ? 0x80 : 0));
			dir[o + 10] = (byte)((dir[o + 10] & 0x7F) | (sistema     ? 0x80 : 0));
		}
		GrabarDir(a.Entradas);
		Releer();
	}

	/// <summary>Adapta un nombre Windows a lo que CP/M admite.</summary>
	public static string Sugerir(string baseWindows) {
		var s = new StringBuilder();
		foreach (char c in baseWindows.ToUpperInvariant()) {
			if (LetraValida(c)) s.Append(c);
			// Invalid characters are dropped, not replaced; for example, "my file-1" gives
			// "MYFILE-1".
			if (s.Length == 8) break;
		}
		// A name with no usable character becomes FILE.
		return (s.Length > 0) ? s.ToString() : "FILE";
	}

	public static string SugerirExtension(string extWindows) {
		var s = new StringBuilder();
		foreach (char c in extWindows.TrimStart('.').ToUpperInvariant()) {
			if (LetraValida(c)) s.Append(c);
			if (s.Length == 3) break;
		}
		// Unlike Sugerir, this may return an empty extension.
		return s.ToString();
	}
}
}
