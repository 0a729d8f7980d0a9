/*
 * Plain mutable data holder with public fields and no behaviour of its own.
 */
using System.Drawing;

namespace Jaldarel.Paigaldaja
{
    internal sealed class Osake
    {
        public float X, Y, VX, VY;
        public float Elu;
        public float Pooramine;
        public int Liik;
        public Color Varv;
        public bool Lendab;
    }
}
