/*
 * Carries method, target and value strings, the same fields as CustomButtonC2.
 */
namespace EvteFen
{
    public struct CustomButtonC3
    {
        public string Method { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
    }
}
