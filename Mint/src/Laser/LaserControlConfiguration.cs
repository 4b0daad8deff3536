namespace Mint.Laser
{
    /// <summary>
    /// Which pump laser controller to use and where it answers (LaserControl.json). A blank address
    /// means no laser is configured, unless the type is Fake.
    /// </summary>
    public class LaserControlConfiguration
    {
        public LaserControllerType Type { get; set; } = LaserControllerType.Fake;

        public string Address { get; set; } = "";
    }
}
