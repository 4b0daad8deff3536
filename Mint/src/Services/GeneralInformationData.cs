/*
 * Holds descriptive facts about a host and its server as a data-contract object: names, serial
 * number, version, uptime, web address, device model and a flag. All nine properties are
 * serialized, and all of them raise PropertyChanged when they change. Each setter first compares
 * the new value with the stored one, ordinally for strings and with == for the int and the bool.
 * When they match, it returns without notifying, so bound views refresh only on real changes.
 * Every notification goes through the single OnPropertyChanged helper, which takes the property
 * name from the calling setter.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Mint.Services;

[DataContract]
public class GeneralInformationData : INotifyPropertyChanged
{
    private string _pcName;
    private string _serialNumber;
    private string _nickname;
    private string _serverName;
    private string _serverVersion;
    private int _upTimeInSeconds;
    private string _webPageAddress;
    private string _deviceModel;
    private bool _isLightComposer;

    [DataMember]
    public string PCName
    {
        get => _pcName;
        set
        {
            // Ordinal comparison treats strings that differ only in case as different, so "pc1"
            // replacing "PC1" still notifies; null replacing null counts as equal and is skipped.
            if (string.Equals(_pcName, value, StringComparison.Ordinal))
            {
                return;
            }
            _pcName = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string SerialNumber
    {
        get => _serialNumber;
        set
        {
            if (string.Equals(_serialNumber, value, StringComparison.Ordinal))
            {
                return;
            }
            _serialNumber = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string Nickname
    {
        get => _nickname;
        set
        {
            if (string.Equals(_nickname, value, StringComparison.Ordinal))
            {
                return;
            }
            _nickname = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string ServerName
    {
        get => _serverName;
        set
        {
            if (string.Equals(_serverName, value, StringComparison.Ordinal))
            {
                return;
            }
            _serverName = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string ServerVersion
    {
        get => _serverVersion;
        set
        {
            if (string.Equals(_serverVersion, value, StringComparison.Ordinal))
            {
                return;
            }
            _serverVersion = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public int UpTimeInSeconds
    {
        get => _upTimeInSeconds;
        set
        {
            // Uptime is a whole count of seconds; assigning the count already stored raises
            // nothing.
            if (_upTimeInSeconds == value)
            {
                return;
            }
            _upTimeInSeconds = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string WebPageAddress
    {
        get => _webPageAddress;
        set
        {
            if (string.Equals(_webPageAddress, value, StringComparison.Ordinal))
            {
                return;
            }
            _webPageAddress = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public string DeviceModel
    {
        get => _deviceModel;
        set
        {
            if (string.Equals(_deviceModel, value, StringComparison.Ordinal))
            {
                return;
            }
            _deviceModel = value;
            OnPropertyChanged();
        }
    }

    [DataMember]
    public bool IsLightComposer
    {
        get => _isLightComposer;
        set
        {
            if (_isLightComposer == value)
            {
                return;
            }
            _isLightComposer = value;
            OnPropertyChanged();
        }
    }

    #region Implement INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a setter's bare call reports its
    /// own property; the null-conditional invoke does nothing when no handler is attached.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion
}
