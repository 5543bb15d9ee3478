namespace Cyvotro.Common.Services
{
    /// <summary>
    /// Keeps a device's clock in step; device services hold one.
    /// </summary>
    public interface ITimeMongerService
    {
    }
}
