namespace Brinoto.App.ViewModels
{
    /// <summary>What the main button on the Home page does now. Its text is <c>ConnectionAction_</c> and the name.</summary>
    public enum PrimaryAction
    {
        Connect,
        Cancel,
        Disconnect,
        Wait,
        PutSettingsBack,
    }
}
