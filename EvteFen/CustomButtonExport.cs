/*
 * Groups method, target and value strings as a plain value type.
 */
namespace EvteFen
{
    public struct CustomButtonExport
    {
        public string Method { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
    }
}
