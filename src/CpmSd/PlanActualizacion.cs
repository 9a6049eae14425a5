/*
 * Holds the outcome of planning an update: which package files would be rewritten, which are
 * already identical, which are kept as the user's, and whether the boot area differs.
 */
using System.Collections.Generic;

namespace CpmSd {
/// <summary>Lo que haría una actualización de la tarjeta con el sistema de un paquete.</summary>
public class PlanActualizacion {
	/// <summary>Ficheros del paquete que se reescriben.</summary>
	public List<string> Cambian     = new List<string>();
	/// <summary>Ficheros del paquete que ya están aquí idénticos: no se reescriben.</summary>
	public List<string> Iguales     = new List<string>();
	/// <summary>Ficheros del paquete que ya existen en el disco y se conservan.</summary>
	public List<string> Conservados = new List<string>();
	/// <summary>¿Difiere el arranque del disco del que trae el paquete?</summary>
	public bool CambiaArranque;

	/// <summary>
	/// Kept and identical files do not count, so when it is false there is nothing to write.
	/// </summary>
	public bool HayCambios { get { return Cambian.Count > 0 || CambiaArranque; } }
}
}
