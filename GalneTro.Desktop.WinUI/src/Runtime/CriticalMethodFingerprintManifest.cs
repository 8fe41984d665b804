/*
 * Holds one static read-only array of fingerprint records, filled once before the class is first
 * used, and has no logic of its own, so whatever reads Entries does all lookup and comparison.
 * Each record pairs an assembly file and a type and method name with an ECMA-335 method token and
 * a hex digest, so a reader can find a method in that assembly's metadata by token and check it
 * against the stored digest. The array holds 56 records, 55 for GalneTro.Application.dll and one
 * for GalneTro.Interop.dll. The records are grouped by source type, not ordered by token value.
 */
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;

namespace GalneTro.Desktop.WinUI.Runtime;

/// <summary>
/// Table of expected fingerprints for the licensing, archive-crypto and native-interop methods.
/// Each entry names an assembly file, a fully qualified type, a method name, a small integer, a
/// method metadata token and a 64-hex-digit digest. The imports of System.Reflection.Metadata and
/// System.Security.Cryptography tie these values to an assembly's ECMA-335 metadata and to a hash
/// computed from it. Every value depends on the exact compiled build of GalneTro.Application.dll
/// and GalneTro.Interop.dll. Any edit, reorder or added method in those assemblies can invalidate
/// entries, so the table must be regenerated from the shipped binaries together with them.
/// </summary>
internal static class CriticalMethodFingerprintManifest
{
    /// <summary>
    /// Each token's top byte, 0x06, selects the MethodDef table in ECMA-335 metadata, and the low
    /// three bytes give the one-based row; for example 0x060001FC is row 0x1FC, which is 508.
    /// Tokens are not sorted within the array, as the workflow entries 0x06000238, then 0x06000246,
    /// then 0x0600023A show, so a reader must not binary-search them. No type and method pair
    /// repeats, but ActivateAsync, RefreshAsync, Save and Load each occur under two types, so a
    /// match needs both names. Each digest is 64 upper-case hex digits, which is 32 bytes, so
    /// comparing it with lower-case hex must ignore case.
    /// </summary>
    internal static readonly CriticalMethodFingerprint[] Entries = new[]
    {
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseArchiveAuthorization", "DemandActiveLicense", 1, 0x060001FC, "2AECA2FDD0C584EAF5704119F5980A423AF48FE91ED78FA673D03EEEFBDC4513"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ParseVerifiedToken", 1, 0x0600022B, "044A93EA9E165BF49F1A259DC9472125ECB323CCD64F2AB7C925714BEDCE79BB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ParseAndValidateToken", 2, 0x0600022C, "6215B4427FFE2673F546DB244E76EBDE078C08B3BB9206277CEB92BE03278F3B"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ValidateServerStateBindings", 4, 0x0600022D, "9DF411312D69B36DA17A9FF075047D732608A3F95450D73C8C83050B84351D51"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ClassifyCachedTokenState", 1, 0x0600022E, "B8F08D479279A0A850094C2DF11FF4BFA4740D905188A8A1AF485CBBA44B10A1"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ClassifyRefreshPolicy", 3, 0x0600022F, "09BEBBFFAFAF15176354F99C2765233BA3E9206BA93D78FBDE41DCF98AE0C0BA"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ClassifyRefreshLoopPolicy", 3, 0x06000230, "6A3BF09775F1C2C0C1D626C2EC1EAC11F5E4E3D7340464601228FF96505C86A3"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseTokenService", "ClassifyUiLicenseActionPolicy", 3, 0x06000231, "1A15D18A40CD1BBC6B3276A57F866B38A4BD9AD4457982386A8AF1F2288CCB82"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseValidator", "Validate", 1, 0x06000237, "7E526D7B53127B9725546F1B4C4058207934662D0A128E0DDE5DB25C55559635"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseHardwareIdProvider", "GetHardwareId", 0, 0x06000222, "A80678AAFEDCE1067BFC1FCE15166F49EF4BBF6136D29058E648BA57D85874EB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "RequiresTokenRefresh", 2, 0x06000215, "5E13A73B5D0F93147F44AE53CFAEE5C4C39AA753D422C841698BBCD3093C20EF"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "ResolveServerUrl", 1, 0x06000216, "C26B5F1FC0526FCE42632052A9D84732C60D139A52453794A2DF7C74A0309D64"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "EnsureTrustedServerUrl", 1, 0x06000217, "E9C82725E6DC77C2BCD9D4AF9E57A58CFD236FF7E5651212865222636A330805"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "GetTrustedLicenseServerCertificatePins", 0, 0x06000218, "A0856537EDF3245E3AB9B5B3753E67AC12783B664062C52164D2AF0F35081992"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "IsTrustedLicenseServer", 1, 0x06000219, "942819281969A13494436267EE3B8DD19C6D559F5D4E6D6C14F876861A3A0E3E"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseConstants", "NormalizeCachedServerUrl", 1, 0x0600021A, "DC5A6863AFD37CB3212239A1E68ADFDB64010E06AD4BB7DAB1FDE835918C2B07"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ActivateAsync", 3, 0x0600016C, "6CAFF8BB6925122A0248BED95F26FB3E5676A76C8D9D9B5186A75130DE7DB24B"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "RefreshAsync", 7, 0x0600016D, "20DA1759FDB9DC6742AB842DBE6C0B00BB61521CA6CB3CD0CC54B35BF16F20F4"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "BuildRequestUrl", 2, 0x0600016E, "BA7486D81326CED63AB7F5F6AEA426C89C08E270BA098A46985C48ECBC43302F"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "CreateHttpClient", 0, 0x0600016F, "49E4AC44A3340D0D2F5BE6232563C6E6707EBBF3BEE00F6415F27C7F518BF22A"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ValidateServerCertificate", 4, 0x06000170, "24C5105B7F68306038980156EA6F1FA2796B282CDC206435765B1A4EF4184C59"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "PrepareActivationRequest", 1, 0x06000172, "585EDA8703681C991700A9566CFE148DD654CCD6798B67A6E250D06EA1687C77"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "PrepareRefreshChallengeRequest", 5, 0x06000173, "F4987C2F2FC8BE47987EDF005F0CAB5F2FE0DDF0F0DFB276135F453D1DEFF37D"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "PrepareRefreshRequest", 7, 0x06000174, "7F416A69E73EB15B9E48D051A2BF0EDD20BF2568CCF96C8CBAEAD88A903C801D"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "RequestRefreshChallengeAsync", 3, 0x06000175, "1C7363AF11D20D8C08DF7F241ACD73164EDAD0430287B0982ED2C1AB975BC8C8"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "RequestTokenAsync", 3, 0x06000176, "5102DBED5E68211B41EA0511BC07E775E426757AB422C2720E7FCA07EC5EE47A"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "CreateJsonContent", 1, 0x06000177, "AAF3992B1F16A4507EACB8F8EE7F14533B2EB0BF384A87E32F542DE4B94A9029"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "PostJsonAsync", 3, 0x06000178, "A43CABD27E4A9B9989B9846E9DCBD2CB31937773EE5F4EC81F0102B33A3D0446"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ParseError", 1, 0x06000179, "D0BBF3F2793F4506C27A78059E91F8AB52AEDDB98C1BCBA7696B532CF976AD5F"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ParsePreparedRequestEnvelope", 2, 0x0600017A, "2C13B00DB2A3586E184E0DE480E95941AF73E9C43412BDB73F6C8F5546EA38C8"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ParseRequestedTokenResponse", 1, 0x0600017B, "EFE36C84FDC572F07B29CC427F202E7D00AC9E4D89E8670D745AE03AAA8E875D"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseApiClient", "ParseRefreshChallengeResponse", 1, 0x0600017C, "7B5C4A46C776825C72010BCD9FF04FAC072C38344A88F8CB4252F4EAF37D71BB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseCacheStore", "LoadDocument", 0, 0x060001D6, "F5DBEA61D0A822B1F6ED2597A27FE0260E8BD915DDA81E5DF5790BF97C760D61"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseCacheStore", "Save", 7, 0x060001D7, "0C3372424A9AC98CF8A9BC1BFEF66BD5AABCE60CA084D25A0AB7EA9D3390CC8A"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseAttestationStore", "Load", 0, 0x060001B6, "BCAF9AF540D986817BAB7873E66AFFD35C05BF941CC7A0630593DA6A1CD8F2B8"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseAttestationStore", "Save", 1, 0x060001B7, "E0B268F7DE4B0178AC4ED25246609245AB5FD45B32197352C40BE1F3CF8A0B30"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseCacheReader", "Load", 0, 0x060001D0, "24F8A50B88549A5127C2E6DAA5332D5BA5986EC03C1FFF1BCE1E6E94F4A7EF67"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ActivateAsync", 2, 0x06000238, "E75A1AFA2ADED529F22783FA54466E8C33BB4F7E877C2FF0B7FBADFFFB5BC5BB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "RefreshAsync", 2, 0x06000246, "CE434206D7B9E90A843A51976A5B9F3726F8E18E187A778331ACFBB42990F81E"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "RequiresRefresh", 1, 0x0600023A, "51AE44D1D001BAD4A55EC4D0498700429AE4EC0617369A33C986DCBBB2186EE5"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ShouldSkipForcedForegroundRefresh", 2, 0x0600023B, "0246D2CB492A3B04889529A58ABD5B934CF5149F8507C6571CC4D94E2D3B8B82"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "GetBackgroundRefreshIntervalSeconds", 1, 0x0600023C, "8B48D1BAF954D9B827F14E539AB61F0B052F6A6AAC935E48C59FBD2D632784DD"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ShouldRunBackgroundRefreshNow", 3, 0x0600023D, "75E72493111E310AEED7092CF98149BAE79FBBDB4D430729AA891A5C1BA9F0D5"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ClassifyStartupPolicy", 1, 0x0600023E, "4699D3C19CF9757E62C9B0D77752FCAA22715220BF2252887B386519B38FB43F"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ClassifyLicenseActionClickPolicy", 2, 0x0600023F, "9E74B285E2105A36CD2D5AB1EAA58E1D208D2C12B13B012E5D4E511812862CB7"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ClassifyArchiveActionPolicy", 2, 0x06000240, "DD0974692979C2E5D5A38EABBFCD46AA35977B39D05A21FAB35AE58159406A39"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ShouldSkipAutomaticRefresh", 2, 0x06000244, "FF4E5C00839A060765223B297ED511B401A470046544CEFEC3245114D5521CEB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ClassifyServerError", 1, 0x06000243, "283AA38655193733C39F094A7F50010E1EDC1A4319F30DD17C630EC59D2E2AB9"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "ClassifyRefreshFailureHandling", 3, 0x06000245, "3C2C37D93B0162369C708B6A2C91253193019E31A1B68627A3591D1398217758"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseWorkflowService", "NormalizeServerError", 1, 0x06000242, "5440A2F0A12E79B55FD2AC2F676D6B53C5079EC8D22D9C9982AD27CF21620209"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Licensing.CurrentLicenseCacheRollbackGuard", "IsRollbackDetected", 1, 0x060001C0, "5455574AED4F77E94A70CE0F836C29F54A5F640AD4BCDACC8D7B2DACC642B3F9"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Archives.CurrentArchiveCrypto", "EncryptPayload", 5, 0x06000250, "4C127E6331CBC5425452B751DF5E217CBF7A4A38DCB86D6C296C25BC6E7346B6"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Archives.CurrentArchiveCrypto", "DecryptPayload", 6, 0x06000252, "803E02BA51EAAABD1863ECA6E5AD7B205CE5BBCEB97484E4164E3FB0B3728C6D"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Archives.CurrentZipPackager", "Package", 1, 0x0600026C, "CC1EF363592CB7BE502845E59EA861FECF5B725D36020045801B47D9BC4C24FB"),
        new CriticalMethodFingerprint("GalneTro.Application.dll", "GalneTro.Application.Archives.CurrentZipPackager", "Extract", 2, 0x0600026D, "3805401AC87C3D9E3092D2C72307FBB7BE58F4B940BAB734A5C09C91DED6B93F"),
        new CriticalMethodFingerprint("GalneTro.Interop.dll", "GalneTro.Interop.Native.RustCoreLibrary", "EnsureRuntimeIntegrity", 0, 0x06000005, "07B9EDC152DBD00B3A0ADC6FE534291453AFC496D256543FD76209CD3085C23D")
    };
}
