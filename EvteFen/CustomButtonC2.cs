/*
 * Holds method, target and value strings; unset properties default to null.
 */
namespace EvteFen
{
    public struct CustomButtonC2
    {
        public string Method { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
    }
}
