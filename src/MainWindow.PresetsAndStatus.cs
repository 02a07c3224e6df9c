/*
 * Reads the compression options from the window's controls, applies a chosen firm preset to the
 * redaction and Bates controls, and drives the progress bar and status line. Choosing a preset
 * records it in _activePreset, and PersistNextBatesNumber later uses that to save the advanced
 * Bates counter through _presetStore. Setting _suppressPresetEvents lets code change the preset
 * combo without reapplying a preset. BlockIfRedactionOutOfDate and RedactedCopyNote both scan
 * _documents, one to stop a tool run and one to annotate status messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF;

public partial class MainWindow
{
    #region Sanitize & compress settings

    private SanitizeCompressSettings ReadSanitizeCompressSettings()
    {
        // Each combo's selected ComboBoxItem Tag is parsed, and a missing selection or unparsable
        // tag falls back to 150 DPI, quality 72 and a 0 MB maximum. Metadata and annotation
        // stripping is always on, whatever the controls show.
        return new SanitizeCompressSettings
        {
            TargetDpi = int.TryParse((CompressDpiCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out int d) ? d : 150,
            JpegQuality = int.TryParse((CompressQualityCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out int q) ? q : 72,
            TargetMaxMegabytes = double.TryParse((CompressMaxMbCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString(), out double mb) ? mb : 0,
            ConvertToGrayscale = ChkCompressGrayscale.IsChecked == true,
            PreserveSearchableOcr = ChkCompressKeepOcr.IsChecked == true,
            StripMetadataAndAnnotations = true,
        };
    }

    #endregion

    #region Presets

    private void PresetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // When events are suppressed or the selection is not a FirmPreset, such as null, nothing
        // changes, and the earlier _activePreset is kept.
        if (_suppressPresetEvents || PresetCombo.SelectedItem is not FirmPreset preset) return;
        _activePreset = preset;

        ChkSsn.IsChecked = preset.DetectSsn;
        ChkEin.IsChecked = preset.DetectEin;
        ChkBankAccount.IsChecked = preset.DetectBankAccount;
        ChkRouting.IsChecked = preset.DetectRoutingNumber;
        ChkCreditCard.IsChecked = preset.DetectCreditCard;
        ChkDob.IsChecked = preset.DetectDob;
        ChkPhone.IsChecked = preset.DetectPhone;
        ChkEmail.IsChecked = preset.DetectEmail;
        ChkKeepLast4.IsChecked = preset.KeepLast4Digits;
        DefaultReasonCodeCombo.SelectedItem = preset.DefaultReasonCode;
        ChkStampReasonOnBar.IsChecked = preset.StampReasonCodeOnBar;

        BatesPrefixBox.Text = preset.BatesPrefix;
        BatesStartBox.Text = preset.NextBatesNumber.ToString();
        BatesDigitsBox.Text = preset.BatesZeroPadDigits.ToString();
        // Picks the item whose Tag text equals the enum value's name. If no item matches,
        // FirstOrDefault gives null and the combo ends up with no selection.
        BatesPositionCombo.SelectedItem = BatesPositionCombo.Items.OfType<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(i => i.Tag?.ToString() == preset.BatesPosition.ToString());
        ChkConfLabel.IsChecked = preset.IncludeConfidentialityLabel;
        ConfLabelBox.Text = preset.ConfidentialityLabel;

        SetStatus($"Preset '{preset.Name}' applied — next Bates number {preset.NextBatesNumber}.");
    }

    /// <summary>Shows the next Bates number and, with a preset active, saves it so numbering carries on across runs.</summary>
    private void PersistNextBatesNumber(int nextNumber)
    {
        BatesStartBox.Text = nextNumber.ToString();
        if (_activePreset is not null)
        {
            // With no active preset the number is only shown in the box and is not saved.
            _presetStore.AdvanceBatesCounter(_presets, _activePreset.Id, nextNumber);
        }
    }

    #endregion

    #region Busy / progress / status

    private void SetBusy(bool busy, string? message = null)
    {
        _isBusy = busy;
        WorkProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (!busy)
        {
            // The bar is reset only when work ends, so the next run starts from zero.
            WorkProgressBar.Value = 0;
        }

        // A null message leaves the current status text unchanged.
        if (message != null)
        {
            StatusText.Text = message;
        }
    }

    private void UpdateProgress(double percent)
    {
        // Out-of-range values are pinned to the bar's range: 120 shows as 100, and -5 shows as 0.
        WorkProgressBar.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>Returns true (and warns the user) if any queued file was changed after redacting it, or its redacted copy is missing.</summary>
    private bool BlockIfRedactionOutOfDate()
    {
        // A file counts if it is flagged out of date, or if it has a redacted path recorded but
        // HasRedactedCopy is false.
        List<string> affected = _documents
            .Where(d => d.RedactionOutOfDate || (!string.IsNullOrEmpty(d.RedactedFilePath) && !d.HasRedactedCopy))
            .Select(d => d.FileName)
            .ToList();
        if (affected.Count == 0)
        {
            return false;
        }

        MessageBox.Show(
            "These files need to be redacted again first:\n\n• " + string.Join("\n• ", affected)
            + "\n\nTheir pages were changed after redacting, or the redacted copy was moved or deleted.\n"
            + "Click Redact again, then run this tool.",
            "VaultPDF — Redact Again First", MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    /// <summary>Short status-line suffix noting that operations used the redacted copies of queued files.</summary>
    private string RedactedCopyNote()
    {
        int count = _documents.Count(d => d.HasRedactedCopy);
        // A count of 1 gives " (using the redacted copy of 1 file)" and a count of 3 gives "...of
        // 3 files)".
        return count == 0 ? string.Empty : $" (using the redacted copy of {count} file{(count == 1 ? "" : "s")})";
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    #endregion
}
