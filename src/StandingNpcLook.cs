using UnityEngine;


namespace VendavelRising
{
    // How one of our standing characters looks and where he stands.
    internal sealed class StandingNpcLook
    {
        public string Name;
        public bool Female;
        /// <summary>
        /// Show compares this with the active scene name, so it must match that name exactly.
        /// </summary>
        public string Scene;
        public Vector3 Position;
        public float Facing;
        public string Pose;
        public int Skin;
        public int Face;
        public int HairStyle;
        public int HairColour;
        public int Helmet;
        public int Chest;
        public int Boots;
    }
}
