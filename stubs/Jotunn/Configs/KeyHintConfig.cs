// Stand-in for Jotunn's KeyHintConfig: the key hints shown while an item (and build piece) is selected.
namespace Jotunn.Configs
{
    /// <summary>
    /// Plain data; ToString is the "Item:Piece" key KeyHintManager stores it under.
    /// </summary>
    public class KeyHintConfig
    {
        public string Item { get; set; }

        public string Piece { get; set; }

        public ButtonConfig[] ButtonConfigs { get; set; }

        public override string ToString()
        {
            return Item + ":" + Piece;
        }
    }
}
