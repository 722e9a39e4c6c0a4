/*
 * Describes a 32-bit instruction word: the opcode sits in the low 6 bits, C in bits 6–14, B in
 * bits 15–23 and A in bits 24–31. Bx overlaps B and C as one 18-bit field starting at bit 6.
 */
namespace XNua
{
	public struct OpSizes
	{
		public static byte SIZE_C = 9;
		public static byte SIZE_B = 9;
		public static byte SIZE_Bx = (byte) (SIZE_C + SIZE_B);
		public static byte SIZE_A = 8;
		public static byte SIZE_OP = 6;
		public static byte POS_C = (byte) SIZE_OP;
		public static byte POS_B = (byte) (POS_C + SIZE_C);
		public static byte POS_Bx = (byte) POS_C;
		public static byte POS_A = (byte) (POS_B + SIZE_B);
		public static int MASK_OP = ~(-1 << SIZE_OP);
		/// <summary>
		/// ~(-1 &lt;&lt; 9) = 511, a 9-bit mask applied after shifting a field down to bit 0.
		/// </summary>
		public static int MASK_B = ~(-1 << SIZE_B);
		public static int MASK_C = ~(-1 << SIZE_C);
		public static int MASK_Bx = ~(-1 << SIZE_Bx);
	}
}
