/*
 * Treats a card, or an image file standing in for one, as 512-byte sectors, and accepts it only
 * after finding an MBR entry of type 0x2E that starts at sector 2048 and a marked first sector in
 * slice 0. Slices are 16384-sector regions placed end to end from sector 2048. The first sector of
 * each slice holds an 8-byte marker at byte 480 and a 16-byte ASCII label at byte 488, and its
 * directory sits at slice sectors 32–95. Every card write goes through Escribir, which reads the
 * data back and compares it, and every file save goes through GuardarZona. Restore and import
 * write the marker sectors after everything else.
 */
using System;
using System.IO;
using System.Text;

namespace CpmSd
{
    /// <summary>La tarjeta, sector a sector: un disco de verdad, o un archivo
    /// que finge serlo. Sin escritura en caché, porque la tarjeta se quita
    /// sin avisar.</summary>
    public class Tarjeta : IDisposable
    {
        /// <summary>
        /// Dispose closes this stream, so once the constructor returns the Tarjeta owns it.
        /// </summary>
        private readonly Stream disco;
        /// <summary>
        /// This is the medium size the caller passed in. It caps the slice count and the size of an
        /// image that can be restored, and the private constructor leaves it at zero.
        /// </summary>
        private readonly long sectoresDisco;
        public readonly string Origen;
        public const int SEC = 512;
        /// <summary>
        /// 2048 sectors of 512 bytes is 1 MB before slice 0. A slice is 16384 × 512 = 8,388,608
        /// bytes.
        /// </summary>
        public const long INICIO = 2048;           // el sistema, detrás de la cabecera
        public const long SECTORES_SLICE = 16384;  // 8 MB justos
        /// <summary>
        /// This is the number of slices that fit in both the partition and the medium, which can be
        /// fewer than Declarados.
        /// </summary>
        public int Slices { get; private set; }
        /// <summary>Lo que la tabla de particiones dice; no siempre es lo que hay.</summary>
        public int Declarados { get; private set; }
        /// <summary>Los slices que caben en la partición, quepan o no en el medio.</summary>
        private long particion;
        public const int MAXSLICES = 256;
        private static readonly byte[] TEXTO_MARCA = Encoding.ASCII.GetBytes("CPMSLICE");
        /// <summary>
        /// The marker fills bytes 480–487, so the label starts right after it at 488. TROZO is 128
        /// sectors, which is 64 KB per transfer.
        /// </summary>
        private const int MARCA = 480, TROZO = 128;

        public Tarjeta(Stream disco, long sectores, string origen)
        {
            this.disco = disco; Origen = origen; sectoresDisco = sectores;
            // Examinar runs inside the constructor, so a stream that fails the checks throws here
            // and is not disposed by this class.
            Examinar();
        }

        // Una tarjeta sin mapa no es una tarjeta. Aunque el sector 0 lleve
        // la firma del arranque, sin partición hd1k no es una AR/M.
        private void Examinar()
        {
            byte[] cabecera = Leer(0, 1);
            // 0x55 0xAA at bytes 510–511 is the MBR boot signature.
            if (cabecera[510] != 0x55 || cabecera[511] != 0xAA)
                throw new ErrorCpm(Idioma.T("This is not an AR/M card: it has no partition table."));

            bool hd1k = false; long fin = 0;
            // The four primary entries are 16 bytes each, starting at byte 446.
            for (int i = 0; i < 4; i++)
            {
                int p = 446 + i * 16;
                // The type byte is at +4 and the starting sector at +8, and the entry must start
                // exactly at INICIO. If more than one entry matches, the length at +12 of the last
                // one wins.
                if (cabecera[p + 4] == 0x2E && BitConverter.ToUInt32(cabecera, p + 8) == INICIO)
                { hd1k = true; fin = BitConverter.ToUInt32(cabecera, p + 12); }
            }
            if (!hd1k) throw new ErrorCpm(Idioma.T("This is not an AR/M card: there is no hd1k partition."));

            byte[] sup = Leer(INICIO, 1);
            if (!TieneMarca(sup))
                throw new ErrorCpm(Idioma.T("This is not an AR/M card: slice 0 is not prepared."));
            // The slice count the card declares is read as a 16-bit value at bytes 28–29 of slice
            // 0's first sector.
            int n = BitConverter.ToUInt16(sup, 28);
            // This counts whole slices in the smaller of the partition length and the medium after
            // INICIO. For example, a 65536-sector partition on a larger card gives 65536 / 16384 =
            // 4.
            long hasta = Math.Min(fin, sectoresDisco - INICIO) / SECTORES_SLICE;
            particion = fin / SECTORES_SLICE;
            // A ushort cannot be negative, so only a declared 0 gets here, and it is taken as 1.
            if (n <= 0) n = 1; Declarados = n;
            // If the card declares 10 slices but only 4 fit, Slices becomes 4 and Declarados stays
            // 10. Nothing goes above 256.
            Slices = (int)Math.Min(Math.Min(n, hasta), MAXSLICES);
            if (Slices < 1) throw new ErrorCpm(Idioma.T("The card is smaller than its partition table says."));
        }

        public void Dispose() { disco.Dispose(); }

        private static bool TieneMarca(byte[] sector)
        {
            for (int i = 0; i < TEXTO_MARCA.Length; i++)
                if (sector[MARCA + i] != TEXTO_MARCA[i]) return false;
            return true;
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so it loops. A stream that ends early
        /// throws, naming the first sector of the request.
        /// </summary>
        internal byte[] Leer(long sector, int cuantos)
        {
            byte[] buf = new byte[cuantos * SEC];
            disco.Seek(sector * SEC, SeekOrigin.Begin);
            int h = 0, n;
            while (h < buf.Length && (n = disco.Read(buf, h, buf.Length - h)) > 0) h += n;
            if (h != buf.Length)
                throw new ErrorCpm(string.Format(Idioma.T("Error reading the card at sector {0}."), sector));
            return buf;
        }

        // La tarjeta no tiene caché: lo que se escribe es lo que va, y se
        // comprueba volviéndolo a leer. Si no casa, no se acaba
        // el trabajo dando el éxito por bueno.
        internal void Escribir(long sector, byte[] datos, int desde, int cuantos)
        {
            disco.Seek(sector * SEC, SeekOrigin.Begin);
            disco.Write(datos, desde, cuantos * SEC);
            // Flush(true) pushes a FileStream through the OS buffers, so the read-back checks what
            // reached the medium.
            disco.Flush();
            if (disco is FileStream fs) fs.Flush(true);
            byte[] leido = Leer(sector, cuantos);
            // i / SEC finds the failing sector within the batch. A mismatch at byte 1030 of a
            // write starting at sector 100 reports sector 102.
            for (int i = 0; i < leido.Length; i++)
                if (leido[i] != datos[desde + i])
                    throw new ErrorCpm(string.Format(Idioma.T("The card does not match what was written, at sector {0}."), sector + i / SEC));
        }

        // ------------------------------------------------------- etiquetas

        /// <summary>Lo que dice el sector 0 de cada slice: si está preparado
        /// y cómo se llama. Eso no significa que el disco de dentro esté
        /// bien: hay que mirarlo aparte.</summary>
        public void Etiqueta(int n, out bool preparado, out string nombre)
        {
            byte[] sup = Leer(INICIO + n * SECTORES_SLICE, 1);
            // An unmarked sector gives preparado false and an empty name. Trimming spaces and NULs
            // undoes the padding added by Preparar and NombrarSlice.
            preparado = TieneMarca(sup);
            nombre = preparado
                ? Encoding.ASCII.GetString(sup, 488, 16).TrimEnd(' ', '\0') : "";
        }

        /// <summary>El disco de dentro de un slice, para mirarlo y para
        /// devolverlo cambiado.</summary>
        public Slice AbrirSlice(int n)
        {
            if (n < 0 || n >= Slices) throw new ErrorCpm(Idioma.T("That slice does not exist."));
            return new Slice(this, n);
        }

        /// <summary>Prepara un slice dándole su disco vacío. Sin confirmar
        /// nada.</summary>
        public void Preparar(int n, string nombre)
        {
            if (n == 0) throw new ErrorCpm(Idioma.T("Slice 0 holds the system: it cannot be prepared."));
            if (n < 0 || n >= Slices) throw new ErrorCpm(Idioma.T("That slice does not exist."));
            // The checked name that comes back replaces the argument.
            nombre = Slice.ComprobarNombreSlice(nombre);
            long desde = INICIO + n * SECTORES_SLICE;
            byte[] dir = Slice.DirectorioVacio(nombre, DateTime.Now);
            // The empty directory goes into slice sectors 32–95 before the marker. A failure in
            // between leaves the slice unmarked.
            Escribir(desde + Slice.RESERVADOS, dir, 0, Slice.SECTORES_DIR);
            // The sector starts zeroed, so only the marker and the label are non-zero.
            byte[] sup = new byte[SEC];
            TEXTO_MARCA.CopyTo(sup, MARCA);
            Encoding.ASCII.GetBytes(nombre.PadRight(16)).CopyTo(sup, 488);
            Escribir(desde, sup, 0, 1);
        }

        /// <summary>Cambia la etiqueta sin tocar el disco de dentro.</summary>
        public void NombrarSlice(int n, string nombre)
        {
            if (n < 0 || n >= Slices) throw new ErrorCpm(Idioma.T("That slice does not exist."));
            nombre = Slice.ComprobarNombreSlice(nombre);
            long desde = INICIO + n * SECTORES_SLICE;
            // This is a read-modify-write, so every byte of the sector except the label is kept.
            byte[] sup = Leer(desde, 1);
            if (!TieneMarca(sup)) throw new ErrorCpm(Idioma.T("That slice is not prepared."));
            Encoding.ASCII.GetBytes(nombre.PadRight(16)).CopyTo(sup, 488);
            Escribir(desde, sup, 0, 1);
        }

        // -------------------------------------------------------- imagen

        /// <summary>Hasta el último sector que usa, y ni uno más.</summary>
        public long SectoresImagen => INICIO + Slices * SECTORES_SLICE;

        /// <summary>Saca la tarjeta a un archivo que funciona igual que ella
        /// si se vuelve a poner en una. <paramref name="avance"/> da el
        /// porcentaje.</summary>
        public void GuardarImagen(string ruta, Action<int> avance) => GuardarZona(ruta, 0, SectoresImagen, avance);

        /// <summary>Saca un solo slice a un archivo propio: sus 8 MB, tal
        /// cual, para prestarle el disco a otro.</summary>
        public void ExportarSlice(int n, string ruta, Action<int> avance)
        {
            if (n < 0 || n >= Slices) throw new ErrorCpm(Idioma.T("That slice does not exist."));
            long desde = INICIO + n * SECTORES_SLICE;
            // An unmarked slice is refused before any temporary file is created.
            if (!TieneMarca(Leer(desde, 1)))
                throw new ErrorCpm(Idioma.T("That slice is not prepared."));
            GuardarZona(ruta, desde, SECTORES_SLICE, avance);
        }

        // Todo lo que se escribe a un archivo pasa por aquí: escribe en un
        // TEMPORAL y no lo pasa a la ruta hasta que lo ha vuelto a leer y han
        // casado byte a byte. Lo que hubiera en la ruta se conserva hasta
        // entonces, y un fallo a media no deja un archivo hecho: sale el
        // aviso de que no se ha podido, y ya.
        private void GuardarZona(string ruta, long desde, long sectores, Action<int> avance)
        {
            // Without this check the card's own image file could be overwritten while it is being
            // read.
            if (MismoArchivo(ruta))
                throw new ErrorCpm(Idioma.T("That file is the image that is open."));
            string tmp = ruta + ".tmp";
            try
            {
                using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite))
                {
                    // The first pass copies the card into the temporary file and reports 0–49%.
                    // The long arithmetic keeps s * 50 from overflowing.
                    for (long s = 0; s < sectores; s += TROZO)
                    {
                        byte[] t = Leer(desde + s, (int)Math.Min(TROZO, sectores - s));
                        f.Write(t, 0, t.Length);
                        avance((int)(s * 50 / sectores));
                    }
                    // The file is forced to disk before it is read back, so the comparison sees
                    // stored data.
                    f.Flush(true);
                    f.Seek(0, SeekOrigin.Begin);
                    // 1 << 16 bytes is TROZO × SEC, the largest chunk either pass uses.
                    byte[] mio = new byte[1 << 16];
                    // The second pass reads the card again instead of reusing the first pass's
                    // buffers, and compares the file against it chunk by chunk, reporting 50–99%.
                    for (long s = 0; s < sectores; s += TROZO)
                    {
                        byte[] t = Leer(desde + s, (int)Math.Min(TROZO, sectores - s));
                        int h = 0, n;
                        while (h < t.Length && (n = f.Read(mio, h, t.Length - h)) > 0) h += n;
                        if (h != t.Length)
                            throw new ErrorCpm(Idioma.T("The saved file does not match the card."));
                        for (int i = 0; i < t.Length; i++)
                            if (mio[i] != t[i]) throw new ErrorCpm(Idioma.T("The saved file does not match the card."));
                        avance(50 + (int)(s * 50 / sectores));
                    }
                }
                // File.Move fails when the target exists, so the old file is deleted only after
                // verification has passed.
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(tmp, ruta);
            }
            catch
            {
                // A failure while deleting the temporary file is ignored, so the original
                // exception is the one rethrown.
                try { File.Delete(tmp); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// This returns true only when Origen is an existing file whose full path matches ruta,
        /// ignoring case. Bad paths give false.
        /// </summary>
        private bool MismoArchivo(string ruta)
        {
            try
            {
                return File.Exists(Origen) && Path.GetFullPath(Origen)
                    .Equals(Path.GetFullPath(ruta), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Cuántos slices hay en una imagen, sin tocar la tarjeta.
        /// Sale del mismo examen que cuando se pone la suya, y por eso lo
        /// que dice es lo que se va a escribir, sector a sector.</summary>
        public static int SlicesDeImagen(string ruta)
        {
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The same checks run on the file. Its sector count is the file length divided by
                // 512, so a trailing partial sector is ignored.
                Tarjeta t = new Tarjeta(f, f.Length / SEC, ruta);
                // A declared count above 256, or above the partition's slices, is capped rather
                // than taken as missing data.
                if (Math.Min(t.Declarados, t.particion) > t.Slices && t.Declarados <= MAXSLICES)
                    throw new ErrorCpm(Idioma.T("The image is smaller than it says: it is not complete."));
                return t.Slices;
            }
        }

        /// <summary>Pone otra tarjeta encima de esta, sector a sector. Si la
        /// imagen no cabe en esta tarjeta, no se toca nada.</summary>
        public void RestaurarImagen(string ruta, Action<int> avance)
        {
            if (MismoArchivo(ruta))
                throw new ErrorCpm(Idioma.T("That file is the image that is open."));
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Tarjeta img = new Tarjeta(f, f.Length / SEC, ruta);
                // Lo que la imagen cree que es, y no lo que encuentra: si el
                // archivo acaba antes, el examen se queda corto y la prueba es falsa. Lo que
                // declara sólo cuenta hasta donde llega su partición.
                if (Math.Min(img.Declarados, img.particion) > img.Slices && img.Declarados <= MAXSLICES)
                    throw new ErrorCpm(Idioma.T("The image is smaller than it says: it is not complete."));
                long sectores = img.SectoresImagen;
                // The room figure counts whole slices after INICIO. A 100000-sector card gives
                // (100000 − 2048) / 16384 = 5.
                if (sectores > sectoresDisco)
                    throw new ErrorCpm(string.Format(Idioma.T("The image has {0} slices and this card only has room for {1}."),
                        img.Slices, (sectoresDisco - INICIO) / SECTORES_SLICE));

                // Primero todo menos el sector 0 de la tarjeta y el del slice 0.
                CopiarDe(img, 1, 2047, 0, sectores, avance);
                // After the copy of sectors 1–2047 (progress base 0), this copies everything from
                // 2049 to the end (progress base INICIO).
                CopiarDe(img, INICIO + 1, sectores - INICIO - 1, INICIO, sectores, avance);
                // Y esos dos los últimos: hasta que no está todo copiado, las
                // marcas de la imagen no quedan escritas.
                CopiarDe(img, INICIO, 1, sectores - 2, sectores, avance);
                // The card's sector 0 is copied last, after slice 0's first sector, at progress
                // bases total−2 and total−1.
                CopiarDe(img, 0, 1, sectores - 1, sectores, avance);
            }
            // Slices and Declarados are reloaded from the header that was just written.
            Examinar();
        }

        /// <summary>
        /// hecho is the number of sectors already done in earlier calls, so the progress runs over
        /// the whole restore. For example, 2048 of 67584 done shows 3%.
        /// </summary>
        private void CopiarDe(Tarjeta img, long desde, long sectores, long hecho, long total, Action<int> avance)
        {
            for (long s = 0; s < sectores; s += TROZO)
            {
                int n = (int)Math.Min(TROZO, sectores - s);
                Escribir(desde + s, img.Leer(desde + s, n), 0, n);
                avance((int)((hecho + s) * 100 / total));
            }
        }

        /// <summary>Pone en un slice el contenido de un archivo de 8 MB de la
        /// PC. Si <paramref name="nombre"/> es null, se queda con la etiqueta
        /// que trae el archivo.</summary>
        public void ImportarSlice(int n, string ruta, string nombre, Action<int> avance)
        {
            if (n == 0) throw new ErrorCpm(Idioma.T("Slice 0 holds the system: it cannot be replaced."));
            if (n < 0 || n >= Slices) throw new ErrorCpm(Idioma.T("That slice does not exist."));
            if (MismoArchivo(ruta))
                throw new ErrorCpm(Idioma.T("That file is the image that is open."));
            if (nombre != null) nombre = Slice.ComprobarNombreSlice(nombre);
            long desde = INICIO + n * SECTORES_SLICE;
            using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (f.Length != SECTORES_SLICE * SEC)
                    throw new ErrorCpm(Idioma.T("A slice file must be exactly 8 MB."));
                // The private constructor skips Examinar because a slice file has no partition
                // table. Its sector 0 is the slice's own first sector.
                Tarjeta otro = new Tarjeta(f);
                byte[] ajeno = otro.Leer(0, 1);
                // This checks the file's directory at sectors 32–95, the same place Preparar
                // writes one.
                if (!Slice.DirectorioValido(otro.Leer(Slice.RESERVADOS, Slice.SECTORES_DIR)))
                    throw new ErrorCpm(Idioma.T("That file is not a slice: its directory is not valid."));
                // The file's own label is kept only when the file carries the marker.
                string dentro = TieneMarca(ajeno)
                    ? Encoding.ASCII.GetString(ajeno, 488, 16).TrimEnd(' ', '\0') : "";
                // Etiqueta (y se queda válido en cuanto se escribe el sector 0).
                TEXTO_MARCA.CopyTo(ajeno, MARCA);
                Encoding.ASCII.GetBytes((nombre ?? dentro).PadRight(16)).CopyTo(ajeno, 488);
                byte[] antes = Leer(desde, 1);
                // Clearing only the card's marker first leaves the slice unprepared until the
                // final write, while the rest of the sector is kept.
                for (int i = 0; i < TEXTO_MARCA.Length; i++) antes[MARCA + i] = 0;
                Escribir(desde, antes, 0, 1);
                // The copy starts at sector 1 because sector 0 goes last. The final chunk starts
                // at 16257 and holds 127 sectors.
                for (long s = 1; s < SECTORES_SLICE; s += TROZO)
                {
                    int cuantos = (int)Math.Min(TROZO, SECTORES_SLICE - s);
                    Escribir(desde + s, otro.Leer(s, cuantos), 0, cuantos);
                    avance((int)(s * 100 / SECTORES_SLICE));
                }
                // Writing sector 0 with the marker is the step that makes the slice prepared
                // again.
                Escribir(desde, ajeno, 0, 1);
            }
        }

        // Este no examina nada: es el archivo de un slice suelto, que no
        // lleva tabla de particiones.
        private Tarjeta(Stream archivo) { disco = archivo; Origen = ""; }
    }
}
