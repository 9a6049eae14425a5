/*
 * The exception that every refusal of the card, a slice or an update throws. Its text comes
 * already translated by Idioma.T, so a caller shows its Message as it is.
 */
using System;

namespace CpmSd {
/// <summary>Lo que no se ha podido hacer, dicho para el usuario.</summary>
public class ErrorCpm : Exception {
	public ErrorCpm(string mensaje) : base(mensaje) { }
}
}
