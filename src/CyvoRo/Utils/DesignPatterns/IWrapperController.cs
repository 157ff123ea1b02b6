namespace CyvoRo.Utils.DesignPatterns
{
    public interface IWrapperController
    {
        event CyvoRo.Utils.FromDotNet35.Action<string, CyvoRo.Utils.FromDotNet35.Action> Invoked;
    }
}
