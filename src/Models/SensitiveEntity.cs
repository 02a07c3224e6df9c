/*
 * Enumerations that classify detected sensitive data by its kind and by its detection source: text
 * layer, offline OCR, or manual drawing.
 */
using System.Text.Json.Serialization;


namespace VaultPDF.Models;

public enum PiiCategory
{
    SSN,
    EIN,
    BankAccount,
    RoutingNumber,
    CreditCard,
    Phone,
    Email,
    DateOfBirth,
    Custom,
    Manual
}

public enum DetectionSource
{
    TextLayer,
    OfflineOcr,
    ManualDraw
}
