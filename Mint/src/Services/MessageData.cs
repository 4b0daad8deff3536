/*
 * Represents one displayed message as a data-contract object that notifies bound views of each
 * change: text, an optional image name, two source indexes, and critical and new flags. Setters
 * skip equal values. Text and Image also announce IsHidden, and ImageAsImage also announces
 * HasValidImage, because those read-only properties are derived from them. SetImageData turns the
 * Image name into a bitmap through a caller-supplied stream loader, building it on the UI
 * dispatcher. Equality rests on the two indexes, the text and the image.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using Utils;

namespace Mint.Services;

[DataContract]
public class MessageData : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty string rather than null; ImageUri carries no DataMember, so it stays out
    /// of the serialized contract.
    /// </summary>
    private string imageUri = "";
    private int _messengerIndex;
    private string _text;
    private string _image;
    private int _separationDeviceIndex;
    private bool _isCritical;
    private bool _isNew;

    public MessageData(int separationDeviceIndex, int messengerIndex, string text, string image, bool isCritical)
    {
        SeparationDeviceIndex = separationDeviceIndex;
        MessengerIndex = messengerIndex;
        Text = text;
        Image = image;
        IsCritical = isCritical;
    }

    public MessageData() { }

    [DataMember]
    public int MessengerIndex
    {
        get => _messengerIndex;
        set
        {
            if (_messengerIndex == value)
            {
                return;
            }
            _messengerIndex = value;
            OnPropertyChanged();
        }
    } // Such as 0 for BBODeviceSH, 1 for WavelengthCalibrator of BBODeviceSH, etc.

    [DataMember]
    public string Text
    {
        get => _text;
        set
        {
            if (string.Equals(_text, value, StringComparison.Ordinal))
            {
                return;
            }
            _text = value;
            // IsHidden reads Text, so it is announced too; for example, setting Text to "//debug"
            // while Image is blank turns IsHidden true.
            OnPropertyChanged(nameof(IsHidden));
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string Image
    {
        get => _image;
        set
        {
            if (string.Equals(_image, value, StringComparison.Ordinal))
            {
                return;
            }
            _image = value;
            OnPropertyChanged(nameof(IsHidden));
            OnPropertyChanged();
        }
    } // Such as "ErrorIcon.png" or "UserIcon.png"

    [DataMember]
    public int SeparationDeviceIndex
    {
        get => _separationDeviceIndex;
        set
        {
            if (_separationDeviceIndex == value)
            {
                return;
            }
            _separationDeviceIndex = value;
            OnPropertyChanged();
        }
    } // TOPAS1: TOPAS1 - 0, TOPAS2 - 1, TOPAS3 - 2. TOPAS4: Wx - 0, Wy - 1, N - 2, Signal - 3

    [DataMember]
    public bool IsCritical
    {
        get => _isCritical;
        set
        {
            if (_isCritical == value)
            {
                return;
            }
            _isCritical = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public bool IsNew
    {
        get => _isNew;
        set
        {
            if (_isNew == value)
            {
                return;
            }
            _isNew = value;
            OnPropertyChanged();
        }
    }

    public string ImageUri
    {
        get => imageUri;
        set
        {
            if (string.Equals(imageUri, value, StringComparison.Ordinal)) { return; }

            imageUri = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: Text "//note" with a null Image gives true, while the same text with Image
    /// "ErrorIcon.png" gives false. Blank Text gives false before StartsWith is reached, so the
    /// null-forgiving Text! never dereferences null.
    /// </summary>
    public bool IsHidden => !string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(Image) && Text!.StartsWith("//");

    public void SetImageData(Func<string, Stream?> getDataFuncFromImage)
    {
        // A null, empty or whitespace Image never calls the loader and leaves ImageAsImage
        // unchanged.
        if (string.IsNullOrWhiteSpace(Image)) return;

        Stream imageStream;
        try
        {
            imageStream = getDataFuncFromImage(Image)!;
        }
        catch (Exception ex)
        {
            // Loader failures are traced with the image name, logged, and rethrown unchanged to
            // the caller.
            Trace.WriteLine($"Failed downloading image {Image}.");
            exceptionLogger.logException(ex);
            throw;
        }
        // A null stream is not treated as an error: nothing is built, and ImageAsImage keeps its
        // prior value.
        if (imageStream is not null)
        {
            BitmapImage? bitmap = null;

            // This must happen on the UI thread!
            Application.Current.Dispatcher.Invoke(() =>
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = imageStream;
                bitmap.EndInit();
            });

            // Dispatcher.Invoke waits for the delegate to finish, so bitmap is already built here;
            // assigning it also announces HasValidImage.
            ImageAsImage = bitmap;
        }
    }

    public bool HasValidImage => ImageAsImage is not null;

    private object? imageAsImage;

    /// <summary>
    /// The BitmapImage that SetImageData made, typed object so that MessageData loads and
    /// serializes where WPF's PresentationCore is absent (Mono).
    /// </summary>
    public object? ImageAsImage
    {
        get => imageAsImage;
        set
        {
            if (Equals(imageAsImage, value))
            {
                return;
            }

            imageAsImage = value;
            OnPropertyChanged(nameof(HasValidImage));
            OnPropertyChanged();
        }
    }

    #region Override from Object.

    public override bool Equals(object? obj)
    {
        if (obj is not MessageData otherMessage)
        {
            return false;
        }

        // IsCritical and IsNew are ignored, so two messages differing only in those flags compare
        // equal; strings compare ordinally through ==.
        return
            otherMessage.MessengerIndex == MessengerIndex
            && otherMessage.Text == Text
            && otherMessage.Image == Image
            && SeparationDeviceIndex == otherMessage.SeparationDeviceIndex;
    }

    public override int GetHashCode()
    {
        // Sums only fields that Equals also compares, so equal messages get equal hashes, though
        // SeparationDeviceIndex is not included. Example: MessengerIndex 2 with null Text and
        // Image gives 39.
        return 37 + MessengerIndex + (Text is not null ? Text.GetHashCode() : 0) + (Image is not null ? Image.GetHashCode() : 0);
    }

    #endregion
    #region Implement INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
