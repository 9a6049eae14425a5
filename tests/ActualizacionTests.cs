/*
 * Tests of Actualizacion: a package is slice 0 of a card made for it, with its own boot area;
 * the card to update has an older system, one file already identical and the user's PROFILE.SUB.
 */
using System;
using System.Collections.Generic;
using CpmSd;
using Xunit;
using static Tarjetas;

public class ActualizacionTests {
	/// <summary>
	/// Byte offset of slice 0: Nueva puts the partition, and so slice 0, at sector 2048 of 512
	/// bytes.
	/// </summary>
	const int S0 = 2048 * 512;
	readonly byte[] paquete, d = Nueva(2);
	readonly Tarjeta t;

	public ActualizacionTests() {
		var dp = Nueva(1);
		// Scrambles the first 16384 bytes of slice 0 but leaves the label at 480 to 503, so the
		// package stays prepared while its boot area differs from the card's.
		for (int i = 0; i < 16384; i++) if (i < 480 || i >= 504) dp[S0 + i] ^= (byte)(i * 7 + 1);
		Slice p = Abrir(dp).AbrirSlice(0);
		p.Anadir(0, "CCP.COM", Datos(3000, 1), false);
		p.Anadir(0, "CPM3.SYS", Datos(20000, 2), true);
		p.Anadir(0, "NUEVO.COM", Datos(9000, 3), false);
		p.Anadir(0, "PROFILE.SUB", Datos(50, 4), false);
		// The package is the whole of slice 0: 16384 sectors of 512 bytes, 8 MB.
		paquete = Trozo(dp, S0, 16384 * 512);

		t = Abrir(d);
		Slice s = t.AbrirSlice(0);
		s.Anadir(0, "CCP.COM", Datos(3000, 1), false);
		// An older CPM3.SYS, with other bytes and 18000 bytes instead of 20000.
		s.Anadir(0, "CPM3.SYS", Datos(18000, 5), true, true, false, DateTime.Now);
		s.Anadir(0, "PROFILE.SUB", Datos(60, 6), false);
	}

	[Fact]
	public void PlaneaLoQueCambia() {
		PlanActualizacion plan = Actualizacion.Planear(t, paquete);
		// NUEVO.COM comes before CPM3.SYS, the same order in which Aplicar writes them.
		Assert.Equal(new[] { "NUEVO.COM", "CPM3.SYS" }, plan.Cambian);
		Assert.Equal(new[] { "CCP.COM" }, plan.Iguales);
		Assert.Equal(new[] { "PROFILE.SUB" }, plan.Conservados);
		Assert.True(plan.CambiaArranque && plan.HayCambios);
	}

	[Fact]
	public void RechazaUnPaqueteQueNoCabeSinEscribirNada() {
		// Fills user area 1 with 2024 blocks; the numbers in the message trace as 2036 − (1 + 5 +
		// 1) − 2024 = 5 free, NUEVO.COM's 3 blocks leave 2 (8 KB), and CPM3.SYS needs 5 (20 KB).
		t.AbrirSlice(0).Anadir(1, "RELLENO", new byte[2024 * 4096], false);
		var antes = (byte[])d.Clone();
		Rechaza("Not enough space in slice 0 for CPM3.SYS: 20 KB are needed and 8 KB are free.",
			() => Actualizacion.Aplicar(t, paquete, (x, n) => { }));
		// The refusal comes before any write: the card's bytes are as they were.
		Assert.Equal(antes, d);
	}

	[Fact]
	public void AplicaElSistemaConElCpm3SysAlFinal() {
		byte[] viejo = Trozo(d, S0, 16384);
		var avance = new List<string>();
		Actualizacion.Aplicar(t, paquete, (x, n) => avance.Add(x + " " + n));
		// Progress gives a step name and a percentage; CPM3.SYS is written after the other files
		// and before the boot area.
		Assert.Equal(new[] { "0 NUEVO.COM", "33 CPM3.SYS", "66 boot", "100 " }, avance);
		Slice s = t.AbrirSlice(0);
		Assert.Equal(Datos(20000, 2), s.Extraer(s.Buscar(0, "CPM3.SYS"), true));
		Assert.Equal(Datos(9000, 3), s.Extraer(s.Buscar(0, "NUEVO.COM"), true));
		// PROFILE.SUB keeps the card's own 60 bytes, not the package's 50.
		Assert.Equal(Datos(60, 6), s.Extraer(s.Buscar(0, "PROFILE.SUB"), true));
		for (int i = 0; i < 16384; i++)
			Assert.Equal((i == 28 || i == 29 || (i >= 480 && i < 504)) ? viejo[i] : paquete[i], d[S0 + i]);
		Assert.Equal(2, Abrir(d).Slices);
		// Planning again after applying finds nothing left to change.
		Assert.False(Actualizacion.Planear(t, paquete).HayCambios);
	}
}
