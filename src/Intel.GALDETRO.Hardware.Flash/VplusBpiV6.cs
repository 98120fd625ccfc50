/*
 * A BPI flash variant that overrides ReloadFPGA to write a separate control register, and turns
 * off DwordAccess for instances built with register offsets.
 */
namespace Intel.GALDETRO.Hardware.Flash
{
	using Intel.GALDETRO.Services.HostInterface;

	public class VplusBpiV6 : BpiV6
	{
		private uint BPI_FLASH_ICAP_CTL;

		public VplusBpiV6()
		{
		}

		/// <summary>
		/// Constructor with parameters
		/// </summary>
        public VplusBpiV6(IHostInterface hif, ulong baseAddress, uint BPI_PROG_BUF_BASE, uint BPI_PROG_CTRL, uint BPI_PROG_ADDR, uint BPI_PROG_STATUS, uint BPI_FLASH_TIMEOUT_ADDRESS, uint BPI_BLOCKSIZE_ADDRESS, uint BPI_NUM_BLOCKS_ADDRESS, uint BPI_FLASH_ICAP_CTL)
			: base(hif, baseAddress, BPI_PROG_BUF_BASE, BPI_PROG_CTRL, BPI_PROG_ADDR, BPI_PROG_STATUS, BPI_FLASH_TIMEOUT_ADDRESS, BPI_BLOCKSIZE_ADDRESS, BPI_NUM_BLOCKS_ADDRESS)
		{
			this.BPI_FLASH_ICAP_CTL = BPI_FLASH_ICAP_CTL;
			// The parameterless constructor leaves both this flag and BPI_FLASH_ICAP_CTL at their
			// defaults.
			base.DwordAccess = false;
		}

		/// <summary>
		/// Reload FPGA from Flash via Bpi
		/// </summary>
		public override void ReloadFPGA()
		{
			HostInterface.HTwriteUint(BaseAddress + BPI_FLASH_ICAP_CTL, 1u);
		}
	}
}
