namespace Cyvotro.Common.Services
{
    /// <summary>
    /// The analyzer family a device service talks to: PHX is the phx21, PHX42 the phx42.
    /// </summary>
    public enum DeviceType
    {
        PHX,
        PHX42
    }
}
