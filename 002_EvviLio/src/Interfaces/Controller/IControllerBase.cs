namespace EvviLio.Interfaces.Controller
{
    /// <summary>
    /// The state object the shell hands to the device info page and its tabs. The tabs only pass
    /// it on, so it carries no members; DeviceController is the controller that implements it.
    /// </summary>
    public interface IControllerBase
    {
    }
}
