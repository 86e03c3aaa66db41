/// <summary>The phone setting a PhoneSettingIconGraphic draws as switched off.</summary>
public enum PhoneSettingIconKind
{
    Bluetooth,
    Location
}
