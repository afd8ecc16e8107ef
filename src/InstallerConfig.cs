/*
 * Holds the fixed facts about the payload the installer fetches: the version string, the byte size
 * and SHA-256 of the complete zip, and the list of its parts, each with two download addresses, a
 * byte size and a SHA-256.
 */
namespace JalmeRex {
 /// <summary>
 /// Version appears again in every part URL, so those must change with it. The SetupForm subtitle
 /// and the download's user agent read it from here.
 /// </summary>
 static class InstallerConfig {
  public const string Version="1.4.2";
  /// <summary>
  /// Must equal the sum of the part sizes: 5 × 15728640 (15 MiB) + 13895393 = 92538593. SetupForm
  /// divides it by 1048576 to show the download size.
  /// </summary>
  public const long ZipSize=92538593L;
  /// <summary>
  /// SetupForm passes ZipSize and this hash to Guard.Verify once the download ends. The part file
  /// names carry this hash's first twelve characters, so a new zip means new part names too.
  /// </summary>
  public const string ZipSha256="c4eadd07c0b47369f50de5d86a609945652807d0c04c71bc4736570e6ae4a911";
  public static readonly PayloadPart[] Parts=new PayloadPart[]{
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-001.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-001.bin",15728640L,"81a1938e6e7870fffeca417e6f6dcb93f318d9dc456e02f4e3094be83e9295e8"),
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-002.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-002.bin",15728640L,"7cda82760a6cc8dfa56f2f1de301d2502314f17c49381f93c3daa589331b2ff6"),
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-003.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-003.bin",15728640L,"e0439ba806ab6e9fc3395742a52ac77feceac78da02b7fbc331b601dceb181c7"),
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-004.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-004.bin",15728640L,"2186481015fcd33f008dacd9113ed3f56f5246cb149e22d6fbc2730657a0a632"),
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-005.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-005.bin",15728640L,"d903ea21ba6abf6e293982fd000f0b44b8ee28f0a00f01d48d512e1a9575a1b8"),
    new PayloadPart("https://audit.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-006.bin","https://mirror.vendor.example/downloads/payload/1.4.2/galbenor-c4eadd07c0b4-006.bin",13895393L,"7dc0a9d6d98975a6ceb0d9aaba697a521d66111a999fb105a9a28845446b7eea")
  };
 }
}
