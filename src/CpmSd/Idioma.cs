/*
 * Picks English or Spanish for the user interface and translates English texts through a fixed
 * table. On first use the static fields are initialized in order: Actual gets the saved per-user
 * choice from the registry, or the system UI language if none is saved, and then the table is
 * built. Elegir changes the language and saves it for later runs. T is the single lookup every
 * text goes through, and it reads Actual on each call. Registry errors are swallowed, so language
 * selection never fails; at worst the choice is simply not remembered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace CpmSd
{
    /// <summary>
    /// Language choice. Texts are English in the source and Spanish by table.
    /// A text without a translation is shown in English; that is how a new
    /// text is visible at first instead of being a hole. The choice is kept
    /// in HKCU.
    /// </summary>
    static class Idioma
    {
        /// <summary>
        /// Relative subkey under HKEY_CURRENT_USER. Inicial reads the value "Language" from it and
        /// Elegir writes the same value, so both must keep using this key and this value name.
        /// </summary>
        const string CLAVE = @"Software\AR-M\CPM-SD";

        /// <summary>
        /// Returns the starting language code, "en" or "es". A valid saved value takes priority,
        /// and the system language is the fallback.
        /// </summary>
        static string Inicial()
        {
            // Any registry exception, such as denied access, is ignored. Control then falls
            // through to the system language instead of stopping the type from initializing.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CLAVE))
                {
                    // k is null when the subkey has never been created. The "as string" cast turns
                    // a value of another registry type, such as a DWORD, into null, so that value
                    // is ignored rather than throwing.
                    string v = k == null ? null : k.GetValue("Language") as string;
                    // Only the exact lowercase codes count. A saved "ES", "es-ES" or "fr" falls
                    // through to the system language.
                    if (v == "en" || v == "es")
                        return v;
                }
            }
            catch (Exception) { }
            // Uses the two-letter code of the UI culture. For example, es-MX or es-ES gives "es",
            // while fr-FR, de-DE or the invariant culture give "en". Any language other than
            // Spanish therefore shows English.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
        }

        /// <summary>
        /// Set once by the static initializer and changed by Elegir, which only stores "en" or
        /// "es". Inicial must not call T, because static fields initialize in textual order and ES,
        /// declared below, is still null while this line runs.
        /// </summary>
        public static string Actual = Inicial();

        /// <summary>
        /// Switches the language for the rest of the session and saves it. Any argument other than
        /// exactly "es", including null, "ES" or "fr", becomes "en". Texts already fetched through
        /// T keep their old language until the caller asks for them again.
        /// </summary>
        public static void Elegir(string codigo)
        {
            Actual = codigo == "es" ? "es" : "en";
            // If the save fails, Actual has already changed, so the current run uses the new
            // language. The next start then gets whatever was saved before, or the system
            // language.
            try
            {
                // CreateSubKey opens the key or creates it when missing, so the first save also
                // works.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CLAVE))
                    k.SetValue("Language", Actual);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the Spanish text for an English key when Spanish is active, and otherwise
        /// returns the argument unchanged. Format strings come back with their placeholders intact,
        /// and the caller fills them in afterwards. For example, "Delete {0}?" in Spanish yields
        /// "¿Borrar {0}?", which String.Format then completes.
        /// </summary>
        public static string T(string ingles)
        {
            string es;
            // The && checks Actual first, so in English the table is never consulted and a null
            // argument simply comes back as null. In Spanish, a null key makes
            // Dictionary.TryGetValue throw ArgumentNullException. The default string comparer is
            // ordinal and case-sensitive, so "cancel" does not find "Cancel" and is returned in
            // English.
            return (Actual == "es") && ES.TryGetValue(ingles, out es) ? es : ingles;
        }

        /// <summary>
        /// Maps each English text to its Spanish text. A key must match the English string in the
        /// calling code character for character, including the &amp; mnemonic, trailing dots, "\n",
        /// and the leading space in " (not prepared)". Otherwise T silently returns English. Each
        /// Spanish value must keep the same numbered placeholders and format specifiers as its key,
        /// such as {1:N0}, or formatting throws or shows the wrong value. Filter strings must keep
        /// the same description|pattern pairs separated by "|", with only the descriptions
        /// translated. A duplicate key makes the collection initializer's Add throw while the class
        /// initializes, which makes every later use of the class fail.
        /// </summary>
        static readonly Dictionary<string, string> ES = new Dictionary<string, string>
        {
            { "This card does not use 512-byte sectors.", "Esta tarjeta no usa sectores de 512 bytes." },
            { "This card is write-protected. Check its lock switch.", "Esta tarjeta está protegida contra escritura. Mira su pestaña de bloqueo." },
            { "Windows does not allow opening the card (error {0}).", "Windows no permite abrir la tarjeta (error {0})." },
            { "That file is the image that is open.", "Ese archivo es la imagen que está abierta." },
            { "The saved file does not match the card.", "El archivo guardado no coincide con la tarjeta." },
            { "The image is smaller than it says: it is not complete.", "La imagen es menor de lo que indica: no está completa." },
            { "The image has {0} slices and this card only has room for {1}.", "La imagen tiene {0} slices y en esta tarjeta solo caben {1}." },
            { "Slice 0 holds the system: it cannot be replaced.", "El slice 0 lleva el sistema: no se puede sustituir." },
            { "A slice file must be exactly 8 MB.", "El archivo de un slice debe medir exactamente 8 MB." },
            { "That file is not a slice: its directory is not valid.", "Ese archivo no es un slice: su directorio no es válido." },

            { "&Save to an image...", "&Guardar en una imagen..." },
            { "Res&tore from an image...", "Res&taurar desde una imagen..." },
            { "&Export to a file...", "&Exportar a un archivo..." },
            { "&Import from a file...", "&Importar desde un archivo..." },
            { "Images (*.img)|*.img|All files (*.*)|*.*", "Imágenes (*.img)|*.img|Todos los archivos (*.*)|*.*" },
            { "Save the card to an image", "Guardar la tarjeta en una imagen" },
            { "Saving the card...", "Guardando la tarjeta..." },
            { "Card saved and checked: {0} ({1:N0} MB).", "Tarjeta guardada y comprobada: {0} ({1:N0} MB)." },
            { "Restore the card from an image", "Restaurar la tarjeta desde una imagen" },
            { "EVERYTHING on {0} will be replaced by {1}, with {2} slices. This cannot be undone.\n\nContinue?", "TODO lo que hay en {0} se sustituirá por {1}, con {2} slices. No se puede deshacer.\n\n¿Continuar?" },
            { "Restoring the card...", "Restaurando la tarjeta..." },
            { "Card restored and checked from {0}.", "Tarjeta restaurada y comprobada desde {0}." },
            { "Export slice {0}", "Exportar el slice {0}" },
            { "Exporting slice {0}...", "Exportando el slice {0}..." },
            { "Slice {0} saved and checked: {1}.", "Slice {0} guardado y comprobado: {1}." },
            { "Import a file to slice {0}", "Importar un archivo al slice {0}" },
            { "Name, optional, up to 16 characters. Empty keeps the one in the file:", "Nombre, opcional, hasta 16 caracteres. Vacío conserva el del archivo:" },
            { "Importing to slice {0}...", "Importando al slice {0}..." },
            { "Slice {0} imported and checked from {1}.", "Slice {0} importado y comprobado desde {1}." },
            { "OK", "Aceptar" },
            { "Cancel", "Cancelar" },

            { "Open a virtual disk", "Abrir un disco virtual" },
            { "Open a card", "Abrir una tarjeta" },
            { "Cards", "Tarjetas" },
            { "Refresh", "Actualizar" },
            { "Open", "Abrir" },
            { "No card found. Connect it and press Refresh.", "No hay ninguna tarjeta. Conéctala y pulsa Actualizar." },
            { "Only USB and card disks are listed. A disk without AR/M is refused without touching it.", "Solo aparecen discos USB y de tarjeta. Un disco sin AR/M se rechaza sin tocarlo." },
            { "Cannot read the list of disks: {0}", "No se puede leer la lista de discos: {0}" },

            { "Copy to slice {0}, user {1}", "Copiar al slice {0}, área {1}" },
            { "CP/M names have up to 8 characters. The extension comes from the file and cannot be changed.", "Los nombres de CP/M tienen hasta 8 caracteres. La extensión viene del archivo y no se puede cambiar." },
            { "Files to copy", "Archivos para copiar" },
            { "File in Windows", "Archivo en Windows" },
            { "Name", "Nombre" },
            { "Ext.", "Ext." },
            { "Status", "Estado" },
            { "Copy", "Copiar" },
            { "Ready", "Listo" },
            { "Same name as another file", "El mismo nombre que otro archivo" },
            { "Exists and is read-only", "Ya existe y es de solo lectura" },
            { "Replaces the file on the card", "Sustituye al de la tarjeta" },
            { "{0} file(s), {1:N0} KB needed, {2:N0} KB free in this slice.", "{0} archivo(s), hacen falta {1:N0} KB y hay {2:N0} KB libres en este slice." },

            { "Remove the 1Ah filling when extracting", "Quitar el relleno 1Ah al extraer" },

            { "&Card", "&Tarjeta" },
            { "Open &card...", "Abrir &tarjeta..." },
            { "Open &image...", "Abrir &imagen..." },
            { "&Refresh", "&Actualizar" },
            { "E&xit", "&Salir" },
            { "&Slice", "&Slice" },
            { "&Prepare or empty...", "&Preparar o vaciar..." },
            { "&Name...", "&Nombre..." },
            { "&Files", "A&rchivos" },
            { "&Add from Windows...", "&Añadir desde Windows..." },
            { "&Extract to Windows...", "&Extraer a Windows..." },
            { "Re&name...", "Cambiar &nombre..." },
            { "&Delete", "&Borrar" },
            { "&Read-only", "Solo &lectura" },
            { "&System", "&Sistema" },

            { "Open card", "Abrir tarjeta" },
            { "Add", "Añadir" },
            { "Extract", "Extraer" },
            { "Rename", "Cambiar nombre" },
            { "Delete", "Borrar" },
            { "Prepare slice", "Preparar slice" },
            { "Slices", "Slices" },
            { "User:", "Área:" },
            { "User area", "Área de usuario" },
            { "Files", "Archivos" },
            { "Size", "Tamaño" },
            { "Attributes", "Atributos" },
            { "Date", "Fecha" },

            { "&Help", "A&yuda" },
            { "&About CPM-SD...", "&Acerca de CPM-SD..." },
            { "CPM-SD: card manager for AR/M {0}\n{1}\n\nAR/M is MIT licensed. CP/M 3 is by Digital Research, distributed with permission of DRDOS, Inc.: see NOTICE.txt.", "CPM-SD: gestor de tarjetas de AR/M {0}\n{1}\n\nAR/M tiene licencia MIT. CP/M 3 es de Digital Research y se distribuye con permiso de DRDOS, Inc.: ver NOTICE.txt." },

            { "Extract...", "Extraer..." },
            { "Rename...", "Cambiar nombre..." },
            { "Open an image of a card", "Abrir una imagen de tarjeta" },
            { "Card images (*.img;*.dsk)|*.img;*.dsk|All files (*.*)|*.*", "Imágenes de tarjeta (*.img;*.dsk)|*.img;*.dsk|Todos los archivos (*.*)|*.*" },
            { "Slice {0}", "Slice {0}" },
            { " (not prepared)", " (sin preparar)" },
            { "Read-only", "Solo lectura" },
            { "System", "Sistema" },
            { "Archive", "Archivado" },
            { "This slice is not prepared. Use Prepare slice to use it.", "Este slice no está preparado. Usa Preparar slice para poder usarlo." },
            { "{0} files in user {1}, {2} in the slice. {3:N0} KB free, {4} of {5} directory entries free.", "{0} archivos en el área {1}, {2} en el slice. {3:N0} KB libres, {4} de {5} entradas de directorio libres." },
            { "Copy files to the card", "Copiar archivos a la tarjeta" },
            { "First open a card or an image and choose a prepared slice.", "Primero abre una tarjeta o una imagen y elige un slice preparado." },
            { ": folders are not copied", ": las carpetas no se copian" },
            { ": larger than a slice", ": mayor que un slice" },
            { "These cannot be copied:", "Estos no se pueden copiar:" },
            { "Copying {0}...", "Copiando {0}..." },
            { "{0} of {1} copied. {2}", "Copiados {0} de {1}. {2}" },
            { "Folder to extract {0} file(s) to:", "Carpeta donde extraer {0} archivo(s):" },
            { "{0} already exists. Replace it?", "{0} ya existe. ¿Sustituirlo?" },
            { "{0} file(s) extracted to {1}", "{0} archivo(s) extraídos en {1}" },
            { "Rename {0}", "Cambiar el nombre de {0}" },
            { "New name, up to 8 characters. Extension: {0}", "Nombre nuevo, hasta 8 caracteres. Extensión: {0}" },
            { "none", "ninguna" },
            { "Delete {0}?", "¿Borrar {0}?" },
            { "Delete {0} files?", "¿Borrar {0} archivos?" },
            { "CPM3.SYS is the system: without it the card will NOT start.", "CPM3.SYS es el sistema: sin él, la tarjeta NO arrancará." },
            { "Slice {0} is already prepared. EVERYTHING in it will be erased. Continue?", "El slice {0} ya está preparado. Se borrará TODO lo que contiene. ¿Continuar?" },
            { "Prepare slice {0}", "Preparar el slice {0}" },
            { "Name, optional, up to 16 characters:", "Nombre, opcional, hasta 16 caracteres:" },
            { "Name slice {0}", "Nombre del slice {0}" },
            { "Name, up to 16 characters:", "Nombre, hasta 16 caracteres:" },
            { "Open a card or an image. You can drag files here from Windows.", "Abre una tarjeta o una imagen. Puedes arrastrar aquí archivos desde Windows." },
            { "Open a card or an image. CPM-SD was started as administrator, so Windows does not let you drag files here: use Add.", "Abre una tarjeta o una imagen. CPM-SD se ha abierto como administrador y Windows no deja arrastrar archivos aquí: usa Añadir." },

            { "Opening a card needs administrator permission, and it was not given.", "Para abrir una tarjeta hace falta permiso de administrador, y no se ha dado." },
            { "The helper that opens the card did not start.", "No ha arrancado el proceso auxiliar que abre la tarjeta." },
            { "Another program tried to take the place of the helper. Nothing was opened.", "Otro programa ha intentado ocupar el lugar del proceso auxiliar. No se ha abierto nada." },
            { "The connection with the helper that opens the card was lost.", "Se ha perdido la conexión con el proceso auxiliar que abre la tarjeta." },
            { "That disk cannot be used: only USB and card disks are opened.", "Ese disco no se puede usar: solo se abren discos USB y de tarjeta." },
            { "The card is not open.", "La tarjeta no está abierta." },
            { "That is outside the card.", "Eso está fuera de la tarjeta." },
            { "Unknown option: {0}", "Opción desconocida: {0}" },
            { "This is not an AR/M card: it has no partition table.", "No es una tarjeta de AR/M: no tiene tabla de particiones." },
            { "This is not an AR/M card: there is no hd1k partition.", "No es una tarjeta de AR/M: no hay partición hd1k." },
            { "This is not an AR/M card: slice 0 is not prepared.", "No es una tarjeta de AR/M: el slice 0 no está preparado." },
            { "The card is smaller than its partition table says.", "La tarjeta es menor de lo que dice su tabla de particiones." },
            { "That slice does not exist.", "Ese slice no existe." },
            { "Slice 0 holds the system: it cannot be prepared.", "El slice 0 tiene el sistema: no se puede preparar." },
            { "That slice is not prepared.", "Ese slice no está preparado." },
            { "A name has up to 8 characters and an extension of up to 3.", "Un nombre tiene hasta 8 caracteres y una extensión hasta 3." },
            { "A slice name has up to 16 characters.", "El nombre de un slice tiene hasta 16 caracteres." },
            { "User areas go from 0 to 15.", "Las áreas de usuario van de la 0 a la 15." },
            { "Error reading the card at sector {0}.", "Error al leer la tarjeta en el sector {0}." },
            { "The card does not match what was written, at sector {0}.", "La tarjeta no coincide con lo escrito, en el sector {0}." },
            { "The directory of slice {0} looks damaged: read-only recommended.", "El directorio del slice {0} parece dañado: mejor no escribir en él." },
            { "The character '{0}' cannot be used in a CP/M name.", "El carácter '{0}' no se puede usar en un nombre de CP/M." },
            { "The character '{0}' cannot be used in a slice name.", "El carácter '{0}' no se puede usar en el nombre de un slice." },
            { "{0} is read-only.", "{0} es de solo lectura." },
            { "The directory of slice {0} is full.", "El directorio del slice {0} está lleno." },
            { "{0} already exists.", "{0} ya existe." },
            { "Not enough space in slice {0} for {1}: {2} KB are needed and {3} KB are free.", "No hay sitio en el slice {0} para {1}: hacen falta {2} KB y hay {3} KB libres." },
        };
    }
}
