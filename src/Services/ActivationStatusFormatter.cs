using VelraLin.Licensing;

namespace LorneRo.Services;

public static class ActivationStatusFormatter
{
    // The licensee fields are optional. A token without them still verifies; the text
    // then says that the owner details are unavailable and can be retrieved on the
    // next activation call.
    public static string Format(ActivationClaims claims)
    {
        var expires = $"Activated until {claims.ExpiresUtc:yyyy-MM-dd} UTC";
        // Trimming and upper-casing make " pro " and "VelraLin Pro" both show as "Pro". A
        // whitespace-only value trims to "" and shows as unavailable.
        var product = claims.Product?.Trim().ToUpperInvariant() switch
        {
            "VELRALIN FREE" or "FREE" => "Free",
            "VELRALIN PRO" or "PRO" => "Pro",
            "VELRALIN ENTERPRISE" or "ENTERPRISE" => "Enterprise",
            "" or null => "Unavailable — activate again to retrieve",
            _ => "Unknown — contact your license administrator"
        };
        expires += $"\nLicense type: {product}";
        // Blank name fields are left out, so only the lines that have a value are shown.
        if (string.IsNullOrWhiteSpace(claims.CompanyName) &&
            string.IsNullOrWhiteSpace(claims.PersonalName))
        {
            return expires + "\nThis saved token does not contain licensee details.\nSelect Activate and enter your license key again to retrieve them from the updated license server.";
        }
        return expires +
               "\nLicensed to:" +
               (string.IsNullOrWhiteSpace(claims.CompanyName) ? string.Empty : "\nCompany: " + claims.CompanyName) +
               (string.IsNullOrWhiteSpace(claims.PersonalName) ? string.Empty : "\nName: " + claims.PersonalName);
    }
}
