// # ST25DV04K ISO/IEC 15693 Command set

namespace OBLAREN
{
    /// <summary>
    /// Holds only compile-time constants and a nested enum, so callers reference members through
    /// the type name and never need an instance.
    /// </summary>
    class ST25Def
    {
        #region Command Set
        // Defines for ST25DV04K

        // Crypto
        public const string defaultpass = "0000000000000000"; // CFG_PassW_No_Psswd

        // ST25DV specific - Instruction opcode
        public const byte	Inventory_CMD             	   = 0x01;  /* represent ISO15693 or ISO14443-A inventory command */
        public const byte   Read_Multiple_Blocks_CMD       = 0x23;  /* lenght of blocks between 1 and 256 blocks */
        public const byte   Fast_Read_Multiple_Blocks_CMD  = 0xC3;  /* lenght of blocks between 1 and 256 blocks */
        public const byte   Manage_GPO_CMD                 = 0xA9;
        public const byte   Write_Mailbox_CMD              = 0xAA;
        /// <summary>
        /// Each Fast_ opcode for the mailbox and dynamic-configuration commands is its plain
        /// counterpart plus 0x20; for example, 0xAA becomes 0xCA.
        /// </summary>
        public const byte   Fast_Write_Mailbox_CMD         = 0xCA;
        public const byte   Read_Mailbox_Length_CMD        = 0xAB;
        public const byte   Fast_Read_Mailbox_Length_CMD   = 0xCB;
        public const byte   Read_Mailbox_CMD               = 0xAC;
        public const byte   Fast_Read_Mailbox_CMD          = 0xCC;
        public const byte   Read_Dyn_Config_CMD            = 0xAD;
        public const byte   Fast_Read_Dyn_Config_CMD       = 0xCD;
        public const byte   Write_Dyn_Config_CMD           = 0xAE;
        public const byte   Fast_Write_Dyn_Config_CMD      = 0xCE;
        public const byte   Write_Password_CMD             = 0xB1;
        public const byte   Present_Password_CMD           = 0xB3;
        public const byte   Get_System_Info_CMD			   = 0x2B;

        // Dynamic register address for Mail Box control
        public const byte MB_Ctrl_Dyn	= 0x0D;

        // Dynamic Control bit masks
	    public const byte  Flags_MB_EN 			  = (0x01);	
	    /// <summary>
	    /// These masks are single bits tested with bitwise AND against the value read from
	    /// MB_Ctrl_Dyn. A read of 0x05, for example, has Flags_MB_EN and Flags_RF_Put_MSG set, and
	    /// bit 0x08 has no mask here.
	    /// </summary>
	    public const byte  Flags_HOST_Put_MSG      = (0x02);
	    public const byte  Flags_RF_Put_MSG        = (0x04);
	    public const byte  Flags_HOST_Miss_MSG     = (0x10);
	    public const byte  Flags_RF_Miss_MSG       = (0x20);
	    public const byte  Flags_HOST_Current_MSG  = (0x40);
	    public const byte  Flags_RF_Current_MSG    = (0x80);

        // Interrupt interface
        public const byte GPO_RF_Interrupt = 0x80;

        // Dynamic control for ENERGY_HARVESTING
        public const byte EH_Ctrl_Dyn	    = 0x02;
        /// <summary>
        /// Flags_Vcc_ON and Flags_Field_ON are tested against the value of the EH_Ctrl_Dyn register
        /// in the same way as the mailbox flags.
        /// </summary>
        public const byte Flags_Vcc_ON		= (0x08);
	    public const byte Flags_Field_ON	= (0x04);
        #endregion
        #region Passwords
        /// <summary>
        /// Numbers the four RF password slots 0 through 3, so a member's numeric value can be cast
        /// straight to a byte.
        /// </summary>
        public enum Password
        {
            RFPassword0              = 0,
	        RFPassword1              = 1,
	        RFPassword2              = 2,
	        RFPassword3              = 3
        }
        #endregion

    }
}
