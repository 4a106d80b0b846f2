namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Up to four characters the unit shows for a patch group, as reported by the unit.
    /// </summary>
    public class GroupDispText
    {
        public byte GroupDispTextNo1 { get; set; }

        public byte GroupDispTextNo2 { get; set; }

        public byte GroupDispTextNo3 { get; set; }

        public byte GroupDispTextNo4 { get; set; }

        public override string ToString()
        {
            var bytes = new[] { GroupDispTextNo1, GroupDispTextNo2, GroupDispTextNo3, GroupDispTextNo4 };
            return TextConst.TextEncoding.GetString(bytes).Replace("\0", "");
        }
    }
}
