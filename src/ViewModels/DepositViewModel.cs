using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using ObtaZo.Services;

namespace ObtaZo.ViewModels;

/// <summary>
/// View model for the deposit screen. The address, QR image and command are set once in the
/// constructor and never change, so no change notification is raised for them.
/// </summary>
public class DepositViewModel : INotifyPropertyChanged
{
    public string WalletAddress { get; }

    // Property to hold the generated image for the UI
    public ImageSource? QrCodeImage { get; }

    public ICommand CopyAddressCommand { get; }

    public DepositViewModel(string walletAddress)
    {
        WalletAddress = walletAddress;

        // Generate QR Code immediately
        QrCodeImage = GenerateQrCode(walletAddress);

        CopyAddressCommand = new RelayCommand(_ => ExecuteCopyAddress(), null);
    }

    private ImageSource? GenerateQrCode(string text)
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // Error correction level Q lets the code still scan with part of it damaged or
            // covered, at the cost of a denser pattern.
            using var qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);

            // PngByteQRCode is much easier for WPF than the Bitmap/Bitmap conversion
            using var qrCode = new PngByteQRCode(qrCodeData);

            // Scale up (bitmap is too small)
            int pixelsPerModule = 20;

            // Get the PNG as a byte array
            byte[] qrCodeBytes = qrCode.GetGraphic(pixelsPerModule);

            // Use MemoryStream to create a BitmapImage
            using var ms = new System.IO.MemoryStream(qrCodeBytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            // IMPORTANT: CacheOption must be OnLoad because the MemoryStream
            // will be disposed before the UI renders it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();

            // Freeze it so it can be used across threads if needed
            bitmap.Freeze();

            return bitmap;
        }
        catch (Exception ex)
        {
            Logger.Log($"[QR Error] {ex.Message}");
            // Any failure yields a null image, so the view shows no QR code and the constructor
            // does not throw.
            return null;
        }
    }

    private void ExecuteCopyAddress()
    {
        Clipboard.SetText(WalletAddress);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
