using InfinityHammer;
using UnityEngine;
using Xunit;

namespace CyriVex.Tests
{
    /// <summary>
    /// Job J27: Infinity Hammer's terrain tool pieces get CyriVex's icons when the hammer builds them.
    /// </summary>
    public class TerrainIconTests
    {
        [Fact]
        public void ToolPiecesTakeAtlasCellAndRaiseIconTurnedHalfway()
        {
            using var run = new HostRun();
            // A marked corner on the raise icon shows where the turn puts it.
            Texture2D raise = ZNetScene.instance.GetPrefab("raise").GetComponent<Piece>().m_icon.texture;
            raise.SetPixel(0, 0, Color.white);

            string output = run.Run("tool Dirt Path");
            Sprite dirt = Selection.Get().GetSelectedPiece().m_icon;
            output += run.Run("tool Lower Terrain");
            Sprite lower = Selection.Get().GetSelectedPiece().m_icon;

            Assert.Contains("Applied custom icon to _IH_Tool_Dirt Path.", output);
            Assert.Contains("Applied custom icon to _IH_Tool_Lower Terrain.", output);
            // Dirt Path is the fourth name: row 1, column 0 of the atlas's 3x3 grid, rows counted from the top.
            int cell = dirt.texture.width / 3;
            Assert.Equal(new Rect(0, dirt.texture.height - 2 * cell, cell, cell), dirt.rect);
            Assert.Equal(new Vector2(raise.width, raise.height), new Vector2(lower.texture.width, lower.texture.height));
            Assert.Equal(Color.white, lower.texture.GetPixel(raise.width - 1, raise.height - 1));
            Assert.NotEqual(Color.white, lower.texture.GetPixel(0, 0));
        }
    }
}
