namespace Cyvotro.Common
{
    /// <summary>
    /// A schedule for tasks a device repeats; device services take one through UseScheduler.
    /// </summary>
    public class RepeatedTaskScheduler
    {
    }
}
