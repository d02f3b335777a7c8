/*
 * Holds three feature switches fixed at false, and bit masks that split an int code into module,
 * mask, sub-mask and variant fields.
 */
namespace FormularModul
{
	public class Tools
	{
		public static readonly bool bOverrideForms = false;
		public static readonly bool bVendorForms = false;
		public static readonly bool bExportDataSets = false;
		public const int FormularBits = 0x7FFFFC00;
		public const int ModulBits = 0x7F000000;
		public const int MaskeBits = 0xFF0000;
		public const int SubMaskeBits = 0xFC00;
		public const int VarianteBits = 0x3FF;
		public const int VendorMask = 0x200;
		public const int VendorVarBits = (VarianteBits - VendorMask);
    }
}
