// Stand-in for the SkinColorSliders mod (GUID com.snosz.skincolorsliders), which no registry serves: keeps each player's face colour.
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace SkinColorSliders
{
    [BepInPlugin("com.snosz.skincolorsliders", "SkinColorSliders", "1.0.0")]
    public class SkinColorSlidersPlugin : BaseUnityPlugin
    {
    }

    public static class SkinColorManager
    {
        public enum SkinPart
        {
            Face,
        }

        public class SkinPartColorSet
        {
            public Dictionary<SkinPart, Color> colors = [];
        }

        private static readonly Dictionary<int, SkinPartColorSet> playerColors = [];

        /// <summary>The local player's colours, as the passport dummy shows them.</summary>
        public static SkinPartColorSet dummyColors = new();

        public static Color? GetColor(int actorNumber, SkinPart part) =>
            playerColors.TryGetValue(actorNumber, out SkinPartColorSet set) && set.colors.TryGetValue(part, out Color color) ? color : null;

        public static void SetColor(int actorNumber, SkinPart part, Color color)
        {
            if (!playerColors.TryGetValue(actorNumber, out SkinPartColorSet set))
            {
                playerColors[actorNumber] = set = new SkinPartColorSet();
            }

            set.colors[part] = color;
            if (actorNumber == PhotonNetwork.LocalPlayer.ActorNumber)
            {
                dummyColors.colors[part] = color;
            }
        }
    }
}
