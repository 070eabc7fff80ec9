// Test data: a mod that already matches the current game stand-in.
namespace PlainMod
{
    public class PlainModPlugin
    {
        public void Refresh(Inventory inventory) => inventory.Changed(false, false);
    }
}
