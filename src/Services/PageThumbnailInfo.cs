using System.Windows.Media.Imaging;
using VaultPDF.Models;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace VaultPDF.Services;

/// <summary>One page thumbnail for the left-rail grid.</summary>
public sealed record PageThumbnailInfo(int PageNumber, BitmapImage Thumbnail, string Label);
