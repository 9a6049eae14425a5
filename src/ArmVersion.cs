internal static class ArmVersion {
    public const string ARM_VER    = "1.0";
    public const string COPYRIGHT  = "© 2026 Jordan Vale";
}
