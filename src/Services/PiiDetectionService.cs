/*
 * Finds personal data on each page of a PDF and returns one redaction box per match per text line.
 * ScanDocumentAsync reads each page's words through PdfPig. When a page yields fewer than five
 * words and the setting allows it, the page is rendered and its words come from offline OCR
 * instead. The words, with 0..1 boxes and line numbers, go to DetectOnPage, which joins them into
 * one page string, runs the enabled patterns and custom terms, maps each match's character span
 * back to word boxes, and keeps the higher-priority box where boxes overlap. MaskValue builds the
 * preview text stored on each item.
 */
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using VaultPDF.Models;

namespace VaultPDF.Services;

public sealed class PiiDetectionService
{
    /// <summary>
    /// Both services are reached only from the OCR fallback in ScanDocumentAsync, so a page with
    /// five or more text-layer words never calls them.
    /// </summary>
    private readonly PdfRenderService _renderService;
    private readonly OfflineOcrService _ocrService;

    // SSN: strict NNN-NN-NNNN format (no context required), rejects obviously invalid prefixes.
    private static readonly Regex SsnStrictRegex = new(@"(?<!\d)(?!000|666|9\d{2})\d{3}[-\s](?!00)\d{2}[-\s](?!0000)\d{4}(?!\d)", RegexOptions.Compiled);

    // SSN: bare 9-digits allowed only with nearby SSN/Social Security context tokens.
    private static readonly Regex SsnContextRegex = new(@"(?:SSN|Social\s+Security(?:\s+Number|\s+No\.?)?|SS#|TIN)\s*[:#-]?\s*(?<val>(?!000|666|9\d{2})\d{3}[-\s]?(?!00)\d{2}[-\s]?(?!0000)\d{4})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // EIN: valid IRS campus prefixes + hyphen + 7 digits.
    private static readonly Regex EinRegex = new(@"(?<!\d)(?:0[1-6]|1[0-6]|2[0-7]|3[0-9]|4[0-8]|5[0-9]|6[0-8]|7[1-7]|8[0-8]|9[0-5]|9[8-9])-\d{7}(?!\d)", RegexOptions.Compiled);

    // Credit cards: spaced/hyphenated 13-19 digit candidates, validated with Luhn.
    private static readonly Regex CreditCardRegex = new(@"(?<!\d)(?:\d[ -]?){13,19}(?!\d)", RegexOptions.Compiled);

    // Bank account: account/acct/checking/savings/escrow context prefix + 4-17 digit token.
    private static readonly Regex BankAccountContextRegex = new(@"(?:Account\s*(?:Number|No\.?|#)?|Acct\.?\s*(?:Number|No\.?|#)?|Checking\s*(?:Account|No\.?|#)?|Savings\s*(?:Account|No\.?|#)?|Escrow\s*(?:Account|No\.?|#)?|Loan\s*(?:Number|No\.?|#)|Wire\s*Acct\.?)\s*[:#-]?\s*(?<val>[A-Z0-9*X]{0,4}\d[\d\- ]{5,18}\d)(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // IBAN: 2-letter country + 2 check digits + 11–30 alnum chars.
    private static readonly Regex IbanRegex = new(@"\b[A-Z]{2}\d{2}[A-Z0-9]{11,30}\b", RegexOptions.Compiled);

    // Routing numbers: ABA/Transit/Routing labels + 9-digit ABA-checked candidate.
    private static readonly Regex RoutingContextRegex = new(@"(?:Routing\s*(?:Number|No\.?|#)?|ABA\s*(?:Routing|No\.?|#)?|RTN|Transit\s*(?:No\.?|#))\s*[:#-]?\s*(?<val>\d{9})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Phone numbers: US formats with optional country code.
    private static readonly Regex PhoneRegex = new(@"(?<!\d)(?:\+?1[-.\s]?)?(?:\(\d{3}\)|\d{3})[-.\s]\d{3}[-.\s]\d{4}(?!\d)", RegexOptions.Compiled);

    // Email addresses.
    private static readonly Regex EmailRegex = new(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);

    // Date of birth: DOB/D.O.B./Date of Birth/Birth/Born prefix + date value.
    private static readonly Regex DobContextRegex = new(@"(?:DOB|D\.O\.B\.?|Date\s+of\s+Birth|Birth\s*Date|Born)\s*[:#-]?\s*(?<val>(?:\d{1,2}[/\-]\d{1,2}[/\-]\d{2,4}|(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\.?\s+\d{1,2},?\s+\d{4}))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public PiiDetectionService(PdfRenderService renderService, OfflineOcrService ocrService)
    {
        _renderService = renderService;
        _ocrService = ocrService;
    }

    /// <summary>
    /// The file is opened once by PdfPig for text and, only if a page needs OCR, once more through
    /// the Windows PDF API for rendering; both use 1-based page numbers. The result holds every
    /// page's detections in page order, the page count, and whether OCR words replaced any page's
    /// text layer. Cancellation is checked once per page, before that page's work starts.
    /// </summary>
    public async Task<PiiScanResult> ScanDocumentAsync(
        string pdfPath,
        RedactionSettings settings,
        CancellationToken cancellationToken = default)
    {
        var detections = new List<RedactionItem>();
        var usedOcr = false;
        // Stays null unless some page falls back to OCR; after that first load the same document
        // is reused for later pages.
        Windows.Data.Pdf.PdfDocument? winRtDoc = null;

        using var pdf = PdfDocument.Open(pdfPath);
        var pageCount = pdf.NumberOfPages;

        for (var pageNum = 1; pageNum <= pageCount; pageNum++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pdfPigPage = pdf.GetPage(pageNum);
            var rawTokens = ExtractPdfPigTokens(pdfPigPage);
            var source = DetectionSource.TextLayer;

            // Auto-OCR trigger: fewer than 5 words on text layer → likely scanned, use OCR words instead.
            if (rawTokens.Count < 5 && settings.AutoOcrScannedPagesDuringScan)
            {
                winRtDoc ??= await _renderService.LoadWinRtDocumentAsync(pdfPath);
                var rendered = await _renderService.RenderPageFromDocumentAsync(winRtDoc, pageNum, 200);
                var ocrResult = await _ocrService.RecognizePngAsync(rendered.PngBytes, "en-US");
                // When OCR finds no words, the page keeps its text-layer words, which may be
                // empty, and its source stays TextLayer.
                if (ocrResult.Words.Count > 0)
                {
                    rawTokens = ocrResult.Words
                        .Select(w => (w.Text, w.Bounds, w.LineIndex))
                        .ToList();
                    source = DetectionSource.OfflineOcr;
                    usedOcr = true;
                }
            }

            // A page with no words at all adds nothing to the detections.
            if (rawTokens.Count == 0)
                continue;

            var pageItems = DetectOnPage(pageNum, rawTokens, source, settings);
            detections.AddRange(pageItems);
        }

        return new PiiScanResult(detections, pageCount, usedOcr);
    }

    /// <summary>
    /// Converts PdfPig word boxes, which are in page units with the origin at bottom-left, to 0..1
    /// rectangles with the origin at top-left. It then numbers the lines so that DetectOnPage can
    /// put newlines between them. Words that are empty or only whitespace are dropped. Page sizes
    /// below 1 are raised to 1, so the divisions never divide by zero.
    /// </summary>
    private static List<(string Text, NormalizedRect Bounds, int LineIndex)> ExtractPdfPigTokens(UglyToad.PdfPig.Content.Page page)
    {
        var width = Math.Max(1.0, page.Width);
        var height = Math.Max(1.0, page.Height);
        var raw = new List<(string Text, NormalizedRect Bounds)>();

        foreach (var word in page.GetWords())
        {
            if (string.IsNullOrWhiteSpace(word.Text))
                continue;

            var rect = word.BoundingBox;
            // The word box stops at the baseline, so its bottom is taken down to the lowest glyph
            // edge: descenders such as ( ) g p j @ _ then lie inside the box.
            var bottom = Math.Min(rect.Bottom, word.Letters.Min(l => l.BoundingBox.Bottom));
            // X and Y stop at 0.999, so a word at or past the right or bottom page edge still
            // leaves room for the 0.001 floor below.
            var nx = Math.Clamp(rect.Left / width, 0.0, 0.999);
            // Y flips because PDF y grows upward. For example, a word top of 700 on a 792-high
            // page gives ny = 1 - 700/792 ≈ 0.116.
            var ny = Math.Clamp(1.0 - (rect.Top / height), 0.0, 0.999);
            // Width is capped at 1 - nx so the box ends at the page edge, and height is capped the
            // same way against ny.
            var nw = Math.Clamp(rect.Width / width, 0.001, 1.0 - nx);
            var nh = Math.Clamp((rect.Top - bottom) / height, 0.001, 1.0 - ny);
            raw.Add((word.Text, new NormalizedRect(nx, ny, nw, nh)));
        }

        // Sort top-to-bottom
        var sorted = raw.OrderBy(t => t.Bounds.Y).ToList();

        // Group into lines: words within 65% of the taller height on the y-axis are same line
        var lineGroups = new List<List<(string Text, NormalizedRect Bounds)>>();
        foreach (var item in sorted)
        {
            // Each word is compared only with the first word of each line, and it joins the first
            // line that fits. For example, a first word at Y 0.10 with height 0.02 has its middle
            // at 0.11, and the tolerance is max(0.008, 0.02 × 0.65 = 0.013) = 0.013, so a word
            // whose middle is up to 0.123 joins that line.
            var midY = item.Bounds.Y + item.Bounds.Height * 0.5;
            var existing = lineGroups
                .FirstOrDefault(line =>
                {
                    var lineMidY = line[0].Bounds.Y + line[0].Bounds.Height * 0.5;
                    var tolerance = Math.Max(0.008, Math.Max(line[0].Bounds.Height, item.Bounds.Height) * 0.65);
                    return Math.Abs(lineMidY - midY) <= tolerance;
                });

            if (existing is not null)
                existing.Add(item);
            else
                lineGroups.Add(new List<(string Text, NormalizedRect Bounds)> { item });
        }

        // Flatten: lines sorted top-to-bottom, each line left-to-right.
        var result = new List<(string Text, NormalizedRect Bounds, int LineIndex)>();
        var lineIndex = 0;
        // Lines are numbered by their topmost word, and the words in a line are ordered by left
        // edge, so the joined text follows the page layout rather than PdfPig's word order.
        foreach (var line in lineGroups.OrderBy(l => l.Min(x => x.Bounds.Y)))
        {
            foreach (var tok in line.OrderBy(x => x.Bounds.X))
                result.Add((tok.Text, tok.Bounds, lineIndex));
            lineIndex++;
        }

        return result;
    }

    /// <summary>
    /// Each enabled family adds candidates with a fixed priority. After all families have run, the
    /// overlap filter keeps higher-priority boxes over later ones that mostly cover them. The items
    /// are returned sorted by top edge and then by left edge.
    /// </summary>
    private static List<RedactionItem> DetectOnPage(
        int pageNum,
        List<(string Text, NormalizedRect Bounds, int LineIndex)> rawTokens,
        DetectionSource source,
        RedactionSettings settings)
    {
        // Build joined page text with char-index-to-token mapping for bounds resolution.
        var sb = new StringBuilder();
        var indexed = new List<IndexedToken>(rawTokens.Count);

        // Words on the same line are joined by a space, and a new line starts with '\n'. Because
        // \s also matches '\n', a pattern that allows \s between its parts can match across a line
        // break.
        var prevLine = -1;
        foreach (var (text, bounds, lineIndex) in rawTokens)
        {
            if (sb.Length > 0)
                sb.Append(lineIndex != prevLine ? '\n' : ' ');

            var start = sb.Length;
            sb.Append(text);
            // StartChar and EndChar give this word's half-open range in fullText. The separators
            // between words belong to no word.
            indexed.Add(new IndexedToken(text, bounds, start, sb.Length, lineIndex));
            prevLine = lineIndex;
        }

        var fullText = sb.ToString();

        var candidates = new List<(int Priority, RedactionItem Item)>();

        // One match can give several items, one for each text line its span touches, and all of
        // them share the same matched text and preview. Each box is padded by Expand before it is
        // stored, so the overlap filter compares padded boxes. A blank DefaultReasonCode falls
        // back to the category's standard code.
        void AddMatch(int start, int length, PiiCategory cat, string matchedText, int priority)
        {
            var spanBounds = ResolveBoundsForSpan(indexed, start, start + length);
            foreach (var b in spanBounds)
            {
                var expanded = b.Expand(0.0025, 0.002);
                candidates.Add((priority, new RedactionItem
                {
                    PageNumber = pageNum,
                    Category = cat,
                    Source = source,
                    Bounds = expanded,
                    MatchedText = matchedText,
                    MaskedPreview = MaskValue(matchedText, cat),
                    ReasonCode = string.IsNullOrWhiteSpace(settings.DefaultReasonCode)
                        ? StandardReasonCodes.DefaultForCategory(cat)
                        : settings.DefaultReasonCode,
                    IsEnabled = true
                }));
            }
        }

        // --- SSN ---
        if (settings.DetectSsn)
        {
            // The strict and context patterns can both match the same written SSN. When the two
            // spans are equal, the second box lies fully inside the first and is dropped by the
            // overlap filter.
            foreach (Match m in SsnStrictRegex.Matches(fullText))
                AddMatch(m.Index, m.Length, PiiCategory.SSN, m.Value, 100);

            foreach (Match m in SsnContextRegex.Matches(fullText))
            {
                var g = m.Groups["val"];
                if (g.Success)
                    AddMatch(g.Index, g.Length, PiiCategory.SSN, g.Value, 100);
            }
        }

        // --- Credit Card (Luhn validated) ---
        if (settings.DetectCreditCard)
        {
            // The pattern allows one space or hyphen after each digit, so a match can end with a
            // separator. Trim removes it from the stored text, but the span used for the box still
            // includes it.
            foreach (Match m in CreditCardRegex.Matches(fullText))
            {
                var digits = ExtractDigits(m.Value);
                if (digits.Length >= 13 && digits.Length <= 19 && PassesLuhn(digits))
                    AddMatch(m.Index, m.Length, PiiCategory.CreditCard, m.Value.Trim(), 95);
            }
        }

        // --- Routing Number ---
        if (settings.DetectRoutingNumber)
        {
            foreach (Match m in RoutingContextRegex.Matches(fullText))
            {
                var g = m.Groups["val"];
                if (g.Success && PassesAbaRoutingChecksum(g.Value))
                    AddMatch(g.Index, g.Length, PiiCategory.RoutingNumber, g.Value, 92);
            }
        }

        // --- EIN ---
        if (settings.DetectEin)
        {
            foreach (Match m in EinRegex.Matches(fullText))
                AddMatch(m.Index, m.Length, PiiCategory.EIN, m.Value, 90);
        }

        // --- Bank Account ---
        if (settings.DetectBankAccount)
        {
            foreach (Match m in BankAccountContextRegex.Matches(fullText))
            {
                var g = m.Groups["val"];
                if (g.Success)
                {
                    var val = g.Value.Trim();
                    // The value pattern can be mostly spaces and hyphens, so this check needs six
                    // real digits. For example, '1-2-3-4' matches the pattern but has only four
                    // digits and is rejected.
                    if (ExtractDigits(val).Length >= 6)
                        AddMatch(g.Index, g.Length, PiiCategory.BankAccount, val, 85);
                }
            }

            // Case-sensitive, so only upper-case country letters match. IBAN hits share the
            // BankAccount category and priority 85 with labelled account numbers.
            foreach (Match m in IbanRegex.Matches(fullText))
                AddMatch(m.Index, m.Length, PiiCategory.BankAccount, m.Value, 85);
        }

        // --- Date of Birth ---
        if (settings.DetectDob)
        {
            foreach (Match m in DobContextRegex.Matches(fullText))
            {
                var g = m.Groups["val"];
                if (g.Success)
                    AddMatch(g.Index, g.Length, PiiCategory.DateOfBirth, g.Value.Trim(), 75);
            }
        }

        // --- Phone ---
        if (settings.DetectPhone)
        {
            foreach (Match m in PhoneRegex.Matches(fullText))
                AddMatch(m.Index, m.Length, PiiCategory.Phone, m.Value.Trim(), 70);
        }

        // --- Email ---
        if (settings.DetectEmail)
        {
            foreach (Match m in EmailRegex.Matches(fullText))
                AddMatch(m.Index, m.Length, PiiCategory.Email, m.Value.Trim(), 65);
        }

        // --- Custom terms ---
        if (!string.IsNullOrWhiteSpace(settings.CustomTermsRaw))
        {
            // Takes one term per line, with blank lines and surrounding spaces dropped. A line
            // starting with 'regex:' is used as a pattern, and any other line is matched as
            // literal text. Both kinds are case-insensitive with a 250 ms match timeout.
            var terms = settings.CustomTermsRaw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var term in terms)
            {
                if (string.IsNullOrWhiteSpace(term)) continue;
                // A term that fails to compile, or that times out while matching, is skipped, and
                // the remaining terms still run.
                try
                {
                    Regex termRe;
                    if (term.StartsWith("regex:", StringComparison.OrdinalIgnoreCase))
                    {
                        var rawPattern = term[6..].Trim();
                        if (string.IsNullOrEmpty(rawPattern)) continue;
                        termRe = new Regex(rawPattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
                    }
                    else
                    {
                        termRe = new Regex(Regex.Escape(term), RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
                    }

                    foreach (Match m in termRe.Matches(fullText))
                    {
                        // A zero-length match, such as from a pattern like 'a*', covers no
                        // characters and is skipped.
                        if (m.Length > 0)
                            AddMatch(m.Index, m.Length, PiiCategory.Custom, m.Value, 80);
                    }
                }
                catch
                {
                    // Invalid user regex — skip silently.
                }
            }
        }

        // Deduplicate: drop lower-priority overlapping candidates.
        var accepted = new List<RedactionItem>();
        // The sort is stable, so candidates with equal priority keep the order in which they were
        // added.
        foreach (var (_, item) in candidates.OrderByDescending(c => c.Priority))
        {
            var overlaps = accepted.Any(existing =>
            {
                if (!existing.Bounds.Intersects(item.Bounds)) return false;
                var ix = Math.Max(existing.Bounds.X, item.Bounds.X);
                var iy = Math.Max(existing.Bounds.Y, item.Bounds.Y);
                var ex = Math.Min(existing.Bounds.Right, item.Bounds.Right);
                var ey = Math.Min(existing.Bounds.Bottom, item.Bounds.Bottom);
                var iArea = Math.Max(0, ex - ix) * Math.Max(0, ey - iy);
                var itemArea = item.Bounds.Width * item.Bounds.Height;
                // Overlap is measured against the later candidate's own box, so a larger value that
                // merely holds an accepted term keeps its box. For example, an intersection of
                // 0.006 against a candidate area of 0.01 is 60%, above 55%, so the candidate is
                // dropped. The itemArea check guards the division.
                return itemArea > 0 && (iArea / itemArea) > 0.55;
            });

            if (!overlaps)
                accepted.Add(item);
        }

        return accepted
            .OrderBy(a => a.Bounds.Y)
            .ThenBy(a => a.Bounds.X)
            .ToList();
    }

    // Returns per-line bounds covering chars in [spanStart, spanEnd) for multi-token spans.
    private static List<NormalizedRect> ResolveBoundsForSpan(
        List<IndexedToken> tokens,
        int spanStart,
        int spanEnd)
    {
        // Only tokens that actually overlap the requested char range.
        var overlapping = tokens
            .Where(t => t.EndChar > spanStart && t.StartChar < spanEnd)
            .ToList();

        // A span that touches no word's character range gives no boxes, and AddMatch then adds no
        // item for it.
        if (overlapping.Count == 0)
            return [];

        // Group by the token's line group.
        var result = new List<NormalizedRect>();
        // GroupBy keeps groups in order of first appearance, so boxes come out in reading order.
        // All touched words on one line are merged into a single box by Union.
        var byLine = overlapping.GroupBy(t => t.LineGroup);
        foreach (var group in byLine)
        {
            NormalizedRect? accumulated = null;
            foreach (var tok in group)
            {
                var tokenBounds = tok.Bounds;
                // Clip horizontal extent to the portion of the span that falls inside this token.
                var tokenCharLen = Math.Max(1, tok.EndChar - tok.StartChar);
                // The clip assumes every character in a word is the same width. For example, a
                // match starting 2 characters into a 10-character word at X 0.30 with width 0.05
                // gives startFraction 0.2, so clippedX is 0.31; if the match runs to the end of
                // the word, clippedW is 0.04.
                var clipFrom = Math.Max(0, spanStart - tok.StartChar);
                var clipTo = Math.Min(tokenCharLen, spanEnd - tok.StartChar);

                if (clipFrom > 0 || clipTo < tokenCharLen)
                {
                    var startFraction = (double)clipFrom / tokenCharLen;
                    var endFraction = (double)clipTo / tokenCharLen;
                    var clippedX = tokenBounds.X + (tokenBounds.Width * startFraction);
                    // The 0.002 floor keeps the slice for a single character of a narrow word from
                    // collapsing to almost nothing.
                    var clippedW = Math.Max(0.002, tokenBounds.Width * (endFraction - startFraction));
                    tokenBounds = new NormalizedRect(clippedX, tokenBounds.Y, clippedW, tokenBounds.Height);
                }

                accumulated = accumulated.HasValue
                    ? accumulated.Value.Union(tokenBounds)
                    : tokenBounds;
            }

            if (accumulated.HasValue)
                result.Add(accumulated.Value);
        }

        return result;
    }

    // ---------- Filter helpers ----------

    private static string ExtractDigits(string s)
    {
        // Keeps only the digit characters, in order, and drops spaces, hyphens and letters. For
        // example, '4111 1111-1111 1111' gives sixteen digits.
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static bool PassesLuhn(string digits)
    {
        // Every second digit, counting from the right, is doubled, and 9 is subtracted if the
        // result is over 9. For 4111111111111111 the doubled digits add up to 8 + 7 × 2 = 22 and
        // the others to 8, giving a total of 30, so it passes.
        var sum = 0;
        var isOddPosition = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i] - '0';
            if (isOddPosition)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
            isOddPosition = !isOddPosition;
        }
        return sum % 10 == 0;
    }

    // ABA/Transit checksum: weighted mod-10 (3,7,1,3,7,1,3,7,1).
    private static bool PassesAbaRoutingChecksum(string digits)
    {
        if (digits.Length != 9)
            return false;

        var d = digits.Select(c => c - '0').ToArray();

        // First-2-digit range validation (Federal Reserve district prefix rules).
        var prefix = (d[0] * 10) + d[1];
        var validPrefix = (prefix >= 1 && prefix <= 12)
            || (prefix >= 21 && prefix <= 32)
            || (prefix >= 61 && prefix <= 72)
            || prefix == 80;
        if (!validPrefix)
            return false;

        // Example: for 021000021 the prefix 02 lies in 1..12, and 3 × (0+0+0) + 7 × (2+0+2) +
        // (1+0+1) = 30, so it passes.
        var checksum = (3 * (d[0] + d[3] + d[6])) + (7 * (d[1] + d[4] + d[7])) + (d[2] + d[5] + d[8]);
        return checksum % 10 == 0;
    }

    // ---------- Masking ----------

    public static string MaskValue(string raw, PiiCategory category)
    {
        // Public and static, so callers can mask values outside a scan. Null or empty input gives
        // a fixed mask that does not depend on the category.
        if (string.IsNullOrEmpty(raw))
            return "***";

        var v = raw.Trim();

        // Every non-email category shows at most the last four characters of the trimmed text as
        // written, so separators count. For example, '123-45-6789' as an SSN gives '***-**-6789',
        // and 'abcdef' in the default branch gives 'ab***ef'.
        return category switch
        {
            PiiCategory.SSN => v.Length >= 4 ? $"***-**-{v[^4..]}" : "***-**-****",
            PiiCategory.EIN => v.Length >= 4 ? $"**-***{v[^4..]}" : "**-*******",
            PiiCategory.CreditCard => v.Length >= 4 ? $"****-****-****-{v[^4..]}" : "****-****",
            PiiCategory.BankAccount => v.Length >= 4 ? $"ACCT-***{v[^4..]}" : "ACCT-****",
            PiiCategory.RoutingNumber => v.Length >= 4 ? $"ABA-*****{v[^4..]}" : "ABA-*********",
            PiiCategory.Phone => v.Length >= 4 ? $"***-***-{v[^4..]}" : "***-****",
            PiiCategory.Email => MaskEmail(v),
            _ => v.Length <= 4 ? new string('*', v.Length) : $"{v[..2]}***{v[^2..]}"
        };
    }

    private static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        if (at <= 1)
            return "***@***";
        return $"{email[0]}***{email[at..]}";
    }

    /// <summary>
    /// Only Bounds, StartChar, EndChar and LineGroup are read in this file; LineGroup holds the
    /// line index from ExtractPdfPigTokens or from OCR.
    /// </summary>
    private sealed record IndexedToken(string Text, NormalizedRect Bounds, int StartChar, int EndChar, int LineGroup);
}
