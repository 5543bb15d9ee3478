/*
 * Plain mutable holder for one boolean flag and three double values; nothing is validated.
 */
namespace Cyvotro.Common.Devices.Services
{
    public class TargetCompInfo
    {
        public bool IsCase { get; set; }

        public double RefNum { get; set; }

        public double Pos { get; set; }

        public double Neg { get; set; }

    }
}
