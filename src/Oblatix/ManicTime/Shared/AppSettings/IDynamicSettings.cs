namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IDynamicSettings
{
    IDynamicSettings Update(string key, object? value);

    string Serialize();
}
