/*
 * One file of a slice, as Slice.Releer gathers it from the directory entries that share its user
 * area and name. Slice and Actualizacion read it to find, extract, change and compare files.
 */
using System;
using System.Collections.Generic;

namespace CpmSd {
/// <summary>Un archivo CP/M de un slice, con todas sus entradas de directorio.</summary>
public class ArchivoCpm {
	public int Usuario;
	/// <summary>Nombre de hasta 8 caracteres y extensión de hasta 3, sin espacios.</summary>
	public string Base, Extension;
	public bool SoloLectura, Sistema, Archivado;
	/// <summary>Índices de sus entradas de directorio, en orden de extensión lógica.</summary>
	public List<int> Entradas = new List<int>();
	/// <summary>Bloques de 4 KB que ocupa y registros de 128 bytes que mide.</summary>
	public int Bloques, Registros;
	/// <summary>Sello de fecha; DateTime.MinValue si no lo tiene.</summary>
	public DateTime Fecha;

	/// <summary>BASE, o BASE.EXT si hay extensión: como lo escriben Anadir y Renombrar.</summary>
	public string Nombre { get { return (Extension == "") ? Base : Base + "." + Extension; } }
}
}
