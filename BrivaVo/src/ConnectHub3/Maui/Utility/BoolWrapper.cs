/*
 * Boxes one mutable bool in a class so several holders share it.
 */
namespace BrivaVo.ConnectHub3.Maui.Utility
{
    public class BoolWrapper
    {
        public bool Value;
    }
}
