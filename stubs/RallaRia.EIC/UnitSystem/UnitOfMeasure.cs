// Stand-in for the display maker's RallaRia.EIC SDK (not served): a unit of measure by its code.
namespace RallaRia.UnitSystem
{
    public class UnitOfMeasure
    {
        public UnitOfMeasure(string code)
        {
            Code = code;
        }

        public string Code { get; }

        /// <summary>The unit's label; the stand-in shows its code, e.g. "ac".</summary>
        public string Label => Code;
    }
}
