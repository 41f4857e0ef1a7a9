// The app's own map view choice; SettingsData.View holds it as an int (Road = 0, Aerial = 1).
namespace ImageMap
{
    public enum MapMode
    {
        Road,
        Aerial
    }
}
