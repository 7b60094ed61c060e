/*
 * Pairs a name with a Uuid, both kept as unchecked plain strings.
 */
namespace EvteFen
{
    public struct CustomPreset
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
    }
}
