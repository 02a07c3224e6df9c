/*
 * Writes audit entries to disk as a CSV and, for privilege logs, also as an HTML table, both UTF-8
 * with a BOM. The single Columns table supplies headers and cell values to both writers, so adding
 * or reordering a column changes the CSV and the HTML together. Each export method creates the
 * folder, builds a file name from the local time to the second, then hands the entries to
 * WriteCsv, which escapes through CsvField, and, for privilege logs, to BuildHtml, which
 * HTML-encodes every value.
 */
using System.Globalization;
using System.Net;
using System.Text;
using VaultPDF.Models;

namespace VaultPDF.Services;

/// <summary>
/// Writes audit entries as an Excel-ready CSV and, for privilege logs, a printable HTML page.
/// Every <see cref="AuditLogEntry"/> field is one column.
/// </summary>
public sealed class AuditReportService
{
    // Init-only strings can still hold null when a caller copies a nullable value, so values are
    // typed as nullable and written as empty.
    private static readonly (string Header, Func<AuditLogEntry, string?> Value)[] Columns =
    [
        ("Timestamp (UTC)", e => e.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        ("File Name", e => e.FileName),
        ("Action", e => e.Action),
        ("Category", e => e.Category),
        ("Reason Code", e => e.ReasonCode),
        ("Masked Preview", e => e.MaskedPreview),
        ("Detection Source", e => e.DetectionSource),
        ("Page", e => e.PageNumber.ToString(CultureInfo.InvariantCulture)),
        ("Partial (Last 4 Kept)", e => e.IsPartialLast4 ? "Yes" : "No"),
        ("Bates Range", e => e.BatesRange),
        ("Output Path", e => e.OutputPath),
    ];

    // The BOM lets Excel detect UTF-8, so characters such as the em dash survive.
    private static readonly UTF8Encoding Utf8WithBom = new(encoderShouldEmitUTF8Identifier: true);

    /// <summary>Returns the full paths of the CSV and HTML files written into the folder.</summary>
    public (string CsvPath, string HtmlPath) ExportPrivilegeLog(IReadOnlyList<AuditLogEntry> entries, string folder, string title)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated exports into
        // the same folder work.
        Directory.CreateDirectory(folder);
        // A single clock read names both files and stamps the HTML, so the CSV and HTML share a
        // base name and the page's "Generated" time is that same instant converted to UTC.
        DateTime now = DateTime.Now;
        // The name resolves only to the second, so a second export into the same folder within the
        // same second reuses the name and WriteAllText replaces the earlier files.
        string baseName = $"Privilege_Log_{now:yyyyMMdd_HHmmss}";
        // GetFullPath turns a relative folder into an absolute path, so the returned paths stay
        // valid if the working directory later changes.
        string csvPath = Path.GetFullPath(Path.Combine(folder, baseName + ".csv"));
        string htmlPath = Path.GetFullPath(Path.Combine(folder, baseName + ".html"));

        WriteCsv(entries, csvPath);
        File.WriteAllText(htmlPath, BuildHtml(entries, title, now.ToUniversalTime()), Utf8WithBom);
        return (csvPath, htmlPath);
    }

    /// <summary>Returns the full path of the CSV written into the folder.</summary>
    public string ExportCsv(IReadOnlyList<AuditLogEntry> entries, string folder)
    {
        // As in the privilege-log export, a missing folder is created first.
        Directory.CreateDirectory(folder);
        string csvPath = Path.GetFullPath(Path.Combine(folder, $"Audit_Log_{DateTime.Now:yyyyMMdd_HHmmss}.csv"));
        WriteCsv(entries, csvPath);
        return csvPath;
    }

    private static void WriteCsv(IReadOnlyList<AuditLogEntry> entries, string path)
    {
        var csv = new StringBuilder();
        // Headers pass through CsvField like values, and every row ends in CRLF whatever the
        // platform newline is.
        csv.Append(string.Join(",", Columns.Select(c => CsvField(c.Header)))).Append("\r\n");
        // An empty entry list still produces a file holding just the header row.
        foreach (var entry in entries)
            csv.Append(string.Join(",", Columns.Select(c => CsvField(c.Value(entry))))).Append("\r\n");
        File.WriteAllText(path, csv.ToString(), Utf8WithBom);
    }

    /// <summary>Quotes a field only when needed: a,"b" becomes "a,""b""".</summary>
    private static string CsvField(string? value) =>
        value is null ? string.Empty
        : value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    private static string BuildHtml(IReadOnlyList<AuditLogEntry> entries, string title, DateTime generatedUtc)
    {
        // Null values become empty cells; HtmlEncode escapes characters such as <, & and quotes,
        // so a file name or reason code cannot alter the markup.
        static string Enc(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html>");
        html.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        html.AppendLine($"<title>{Enc(title)}</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#111827;margin:24px;}");
        html.AppendLine("h1{font-size:18px;margin:0 0 4px 0;}");
        html.AppendLine(".meta{color:#475569;margin-bottom:12px;}");
        html.AppendLine("table{border-collapse:collapse;width:100%;}");
        html.AppendLine("th,td{border:1px solid #cbd5e1;padding:4px 6px;text-align:left;vertical-align:top;word-break:break-word;}");
        html.AppendLine("th{background:#1e3a8a;color:#fff;}");
        html.AppendLine("tr:nth-child(even) td{background:#f8fafc;}");
        // When printed, the header row repeats on each page and keeps its dark background instead
        // of dropping colors.
        html.AppendLine("@media print{body{margin:0;}th{-webkit-print-color-adjust:exact;print-color-adjust:exact;}thead{display:table-header-group;}}");
        html.AppendLine("</style></head><body>");
        html.AppendLine($"<h1>{Enc(title)}</h1>");
        // The count is of rows, so 12 entries reads "12 entries".
        html.AppendLine($"<div class=\"meta\">Generated {Enc(generatedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))} UTC"
            + $" &middot; {entries.Count} entries &middot; VaultPDF (offline)</div>");
        html.AppendLine("<table><thead><tr>");
        foreach (var column in Columns)
            html.Append("<th>").Append(Enc(column.Header)).Append("</th>");
        html.AppendLine("</tr></thead><tbody>");
        foreach (var entry in entries)
        {
            html.Append("<tr>");
            // Cells are written in Columns order, the same order as the header loop, so each value
            // sits under its heading.
            foreach (var column in Columns)
                html.Append("<td>").Append(Enc(column.Value(entry))).Append("</td>");
            html.AppendLine("</tr>");
        }
        html.AppendLine("</tbody></table>");
        html.AppendLine("</body></html>");
        return html.ToString();
    }
}
