/*
 * Holds a method string and a value string; struct copies on assignment.
 */
namespace EvteFen
{
    public struct CustomButtonC1
    {
        public string Method { get; set; }
        public string Value { get; set; }
    }
}
