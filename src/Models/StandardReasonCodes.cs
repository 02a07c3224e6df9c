namespace VaultPDF.Models;

/// <summary>The redaction bases that both reason lists offer.</summary>
public static class StandardReasonCodes
{
    public static IReadOnlyList<string> All { get; } =
    [
        "PII / FRCP 5.2",
        "Attorney-Client Privilege",
        "Tax / Financial PII",
        "Escrow / Financial PII"
    ];

    /// <summary>Account and tax numbers default to the financial basis; the rest to FRCP 5.2.</summary>
    public static string DefaultForCategory(PiiCategory category) => category switch
    {
        PiiCategory.EIN or PiiCategory.BankAccount or PiiCategory.RoutingNumber or PiiCategory.CreditCard
            => "Tax / Financial PII",
        _ => "PII / FRCP 5.2"
    };
}
