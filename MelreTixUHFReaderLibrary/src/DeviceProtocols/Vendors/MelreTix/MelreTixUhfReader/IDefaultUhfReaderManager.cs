using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.Senders;

namespace ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

/// <summary>
/// Vendor command set layered on the generic device contract. Tag memory is addressed in 16-bit
/// words: ReadTagData with wordCount 4 returns 8 bytes, and the byte parameter caps one read at 255
/// words (510 bytes). For ReadBufferData the byte type admits 0–255, so the signature does not
/// enforce the documented 1–100 range for maxRecords. Antenna numbers for ReadReflectedPower are
/// 1-based, so 0 names no antenna. In the generic ROM methods, T must match the layout of the
/// section passed, and nothing in the signature ties the two together. The new() constraint is what
/// lets an implementation create a T before filling it through LoadFromBytes. Under EPC Gen2,
/// KillTag cannot be reversed on the tag.
/// </summary>
public interface IDefaultUhfReaderManager : IReaderManager, IDeviceManager
{
    #region Public Events

    /// <summary>
    /// Event triggered when a spontaneous message is received from the device, unrelated to a specific command.
    /// </summary>
    event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessage;

    /// <summary>
    /// Event triggered when an RFID tag is detected by the reader.
    /// </summary>
    event EventHandler<TagReceivedEventArgs> TagReceived;

    #endregion

    #region 5 Configuration Functions

    /// <summary>
    /// Performs a complete reset of the device, leaving it in the state it would be in after a power cycle.
    /// </summary>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase DeviceReset();

    /// <summary>
    /// Sets the device's operational state to active or inactive (sleeping).
    /// </summary>
    /// <param name="isActive">Set to <c>true</c> to activate the device, <c>false</c> to put it into sleep mode.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    ManagerResultBase SetDeviceActivationState(bool isActive);

    /// <summary>
    /// Reads the reflected power from a specific antenna.
    /// </summary>
    /// <param name="antennaNumber">The antenna number (1-based index).</param>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains a <see cref="ReflectedPowerData"/> instance.
    /// </returns>
    ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber);

    /// <summary>
    /// Performs the automatic tuning of the antennas (only for readers with multiple antennas).
    /// </summary>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    ManagerResultBase PerformAntennasAutotuning();

    /// <summary>
    /// Reads the firmware version of the device.
    /// </summary>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains a <see cref="FirmwareVersionData"/> instance.
    /// </returns>
    ManagerResult<FirmwareVersionData> GetFirmwareVersion();

    #endregion

    #region 1 Firmware Function

    /// <summary>
    /// Updates the device firmware.
    /// </summary>
    /// <param name="binaryByteCode">The binary code of the new firmware.</param>
    /// <param name="progressCallback">An optional callback to report download progress (0-100).</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>
    /// The file type depends on the changes included in the firmware.
    /// Files containing only code updates will have extensions like <c>.bin</c> or <c>.brick</c>, and contain only compiled code.
    /// Files containing ROM region updates include an additional ROM history model for compatibility, making the file larger, and will have extensions like <c>.binhst</c> or <c>.bricksp</c>.
    /// Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase FirmwareUpdate(byte[] binaryByteCode, Action<int> progressCallback);

    #endregion

    #region 3 ROM Parameter Functions

    /// <summary>
    /// Writes parameters to the device's ROM.
    /// </summary>
    /// <typeparam name="T">The type of ROM parameters implementing <see cref="IROMParameters"/>.</typeparam>
    /// <param name="section">The ROM section to write.</param>
    /// <param name="data">The parameters to write.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Invalid <paramref name="section"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="data"/> Value'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new();

    /// <summary>
    /// Reads parameters from the device's ROM.
    /// </summary>
    /// <typeparam name="T">The type of ROM parameters implementing <see cref="IROMParameters"/>.</typeparam>
    /// <param name="section">The ROM section to read.</param>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains the read data.
    /// </returns>
    ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new();

    /// <summary>
    /// Resets the parameters of a memory section to their default values.
    /// </summary>
    /// <param name="section">The ROM section to reset.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    ManagerResultBase ResetROMParametersToDefault(ROMSections section);

    #endregion

    #region 4 RFID Tag Reading Functions

    /// <summary>
    /// Starts tag inventory with optional antenna and RSSI information.
    /// Performs a single query, reporting up to 100 records or a maximum of 1 second of inventory.
    /// The data is sent immediately upon reading, but the function waits up to 100ms to gather more tags simultaneously.
    /// </summary>
    /// <param name="includeAntenna">Set <c>true</c> to output antenna information in inventory.</param>
    /// <param name="includeRSSI">Set <c>true</c> to output RSSI information in inventory.</param>
    /// <param name="timeoutMs">Optional maximum time (in milliseconds) to wait for a response.</param>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains an <see cref="InventoryData"/> instance.
    /// </returns>
    /// <remarks>
    /// Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResult<InventoryData> GetInventory(bool includeAntenna, bool includeRSSI, int? timeoutMs = null);

    /// <summary>
    /// Reads data from the device's circular buffer.
    /// Each tag read is stored in the circular buffer, accessible via this function.
    /// The buffer can hold up to 8192 entries; additional entries with a full buffer are discarded.
    /// </summary>
    /// <param name="maxRecords">Maximum number of records to return (1–100). If more than 100 are in the buffer, further records cannot be read unless this limit is increased.</param>
    /// <param name="deleteAfterReading">Set <c>true</c> to delete returned records from the buffer.</param>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains an <see cref="InventoryData"/> instance.
    /// </returns>
    ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading);

    /// <summary>
    /// Retrieves the number of records in the device's data buffer.
    /// Useful to know how many tags can be read with <see cref="ReadBufferData"/>.
    /// </summary>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains the number of buffer records.
    /// </returns>
    ManagerResult<long> ReadBufferDataCount();

    /// <summary>
    /// Resets the device's circular buffer, clearing all contained data.
    /// </summary>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    ManagerResultBase ResetBuffer();

    #endregion

    #region 5 RFID Tag Functions

    /// <summary>
    /// Programs the EPC (Electronic Product Code) datum of a tag.
    /// </summary>
    /// <param name="currentEpc">The current EPC of the tag.</param>
    /// <param name="password">The tag's access password.</param>
    /// <param name="newEpcValue">The new EPC to be written to the tag.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Invalid <paramref name="currentEpc"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="password"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="newEpcValue"/> Parameter'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase ProgramTagEpc(byte[] currentEpc, byte[] password, byte[] newEpcValue);

    /// <summary>
    /// Reads data from the memory banks of a tag.
    /// </summary>
    /// <param name="currentEpc">The current EPC of the tag.</param>
    /// <param name="password">The tag's access password.</param>
    /// <param name="memoryBank">The memory bank to read from.</param>
    /// <param name="startAddress">The starting address to read from.</param>
    /// <param name="wordCount">Number of 16-bit words to read.</param>
    /// <returns>
    /// A <see cref="ManagerResult{TData}"/> object where <see cref="ManagerResultBase.IsSuccessful"/> is <c>true</c> if successful
    /// and <see cref="ManagerResult{TData}.Data"/> contains a <see cref="TagData"/> instance.
    /// </returns>
    ManagerResult<TagData> ReadTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, uint startAddress, byte wordCount);

    /// <summary>
    /// Writes data to the memory banks of a tag.
    /// Each block must be 32 bytes; shorter inputs are padded with zeros.
    /// </summary>
    /// <param name="currentEpc">The current EPC of the tag.</param>
    /// <param name="password">The tag's access password.</param>
    /// <param name="memoryBank">The memory bank to write to.</param>
    /// <param name="startAddress">The starting write address.</param>
    /// <param name="listBlocksToWrite">The list of 32-byte blocks to write.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Invalid <paramref name="currentEpc"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="password"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="listBlocksToWrite"/> Value'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase WriteTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, uint startAddress, List<byte[]> listBlocksToWrite);

    /// <summary>
    /// Destroys (kills) a tag so it can no longer respond to commands.
    /// </summary>
    /// <param name="currentEpc">The current EPC of the tag to destroy.</param>
    /// <param name="killPassword">The kill password of the tag (note: this is not the regular access password).</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Invalid <paramref name="currentEpc"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="killPassword"/> Parameter'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword);

    /// <summary>
    /// Sets lock options for various memory banks of a tag.
    /// </summary>
    /// <param name="currentEpc">The current EPC of the tag.</param>
    /// <param name="password">The tag's access password.</param>
    /// <param name="killPasswordPolicy">Lock action for the kill password bank.</param>
    /// <param name="accessPasswordPolicy">Lock action for the access password bank.</param>
    /// <param name="EPCBankPolicy">Lock action for the EPC bank.</param>
    /// <param name="TIDBankPolicy">Lock action for the TID bank.</param>
    /// <param name="UserBankPolicy">Lock action for the User bank.</param>
    /// <returns>
    /// A <see cref="ManagerResultBase"/> object indicating success or failure.
    /// Returns <see cref="ManagerResultBase.Successful()"/> if the operation succeeded.
    /// </returns>
    /// <remarks>Possible errors:
    /// <list type="bullet">
    ///   <item><description>'Device Command Error': device internal error (ensure power supply is adequate).</description></item>
    ///   <item><description>'Invalid Response'.</description></item>
    ///   <item><description>'Invalid <paramref name="currentEpc"/> Parameter'.</description></item>
    ///   <item><description>'Invalid <paramref name="password"/> Parameter'.</description></item>
    ///   <item><description>'Command Canceled By User'.</description></item>
    /// </list>
    /// </remarks>
    ManagerResultBase SetLocks(byte[] currentEpc, byte[] password, LockActions killPasswordPolicy, LockActions accessPasswordPolicy, LockActions EPCBankPolicy, LockActions TIDBankPolicy, LockActions UserBankPolicy);

    #endregion
}

#region Default MelreTix RLU UHF Reader Support Classes
/// <summary>
/// Interface for ROM parameters that can be loaded from and saved to a byte array.
/// </summary>
public interface IROMParameters
{
    /// <summary>
    /// Converts the ROM parameters to a byte array representation.
    /// </summary>
    /// <returns>A byte array representing the ROM parameters.</returns>
    byte[] ToBytes();

    /// <summary>
    /// Loads the ROM parameters from a byte array.
    /// </summary>
    /// <param name="data">The byte array containing the ROM parameters.</param>
    void LoadFromBytes(byte[] data);

    /// <summary>
    /// Validates the ROM parameters.
    /// </summary>
    /// <param name="validationError">The validation error message if validation fails.</param>
    /// <returns>True if the parameters are valid; otherwise, false.</returns>
    bool Validate(out string validationError);

    /// <summary>
    /// Gets the expected length of the ROM parameters in bytes.
    /// </summary>
    /// <returns>The expected length of the ROM parameters.</returns>
    int GetExpectedLength();
}

/// <summary>
/// Enumeration of the possible tag targets for the RFID reader.
/// </summary>
public enum TargetType : byte
{
    /// <summary>
    /// A is zero, so default(TargetType) selects A. A and B name the two Gen2 inventoried-flag
    /// states.
    /// </summary>
    A = 0,
    B = 1
}

/// <summary>
/// Enumeration of the possible sessions for the RFID reader.
/// </summary>
public enum SessionType : byte
{
    /// <summary>
    /// The values equal the Gen2 session numbers S0–S3, so a plain cast converts between them. The
    /// default is Session0.
    /// </summary>
    Session0 = 0,
    Session1 = 1,
    Session2 = 2,
    Session3 = 3
}

/// <summary>
/// Enumeration of the parity types for the RS485 interface.
/// </summary>
public enum ParityType : byte
{
    /// <summary>
    /// None is zero, so an unset ParityType means no parity.
    /// </summary>
    None = 0,
    Odd = 1,
    Even = 2
}

/// <summary>
/// Enumeration of the RF modes for the RFID reader.
/// </summary>
public enum RfMode : byte
{
    /// <summary>
    /// The values are not contiguous (1, 3, 5, 11, 12, 13, 15). A raw byte cast to RfMode may name
    /// no member, so check Enum.IsDefined before trusting a value read back from the device.
    /// </summary>
    ReadRate_MillerM2 = 1,
    Etsi_MillerM2 = 3,
    EtsiDrm_MillerM4 = 5,
    ReadRate_FM0 = 11,
    Etsi_MillerM2_2 = 12,
    Sensitivity_MillerM8 = 13,
    ReadRate_MillerM4 = 15
}

/// <summary>
/// Enumeration of the RSSI usage modes.
/// </summary>
public enum RssiUsageMode : byte
{
    /// <summary>
    /// UseLastRead is zero and is therefore the default.
    /// </summary>
    UseLastRead = 0,
    UseMaximumSeen = 1
}

/// <summary>
/// Enumeration of the different ROM sections that can be read or written.
/// </summary>
public enum ROMSections
{
    /// <summary>
    /// Unlike the other enums here, this one has int as its underlying type. Value 0x01 is skipped,
    /// so the sections cannot be walked by incrementing.
    /// </summary>
    Generic = 0x00,
    Antennas = 0x02,
    ChannelsFrequencies = 0x03,
    Reader = 0x04,
    Tags = 0x05
}

/// <summary>
/// Enumeration of the lock actions for a tag.
/// </summary>
public enum LockActions : byte
{
    /// <summary>
    /// DontChange is zero, so default(LockActions) asks for no change on that bank. SetLocks takes
    /// one action for each of the five banks independently.
    /// </summary>
    DontChange = 0,
    Lock = 1,
    Unlock = 2,
    /// <summary>
    /// Under EPC Gen2, a permanent lock or unlock cannot be changed again once applied to the tag.
    /// </summary>
    PermanentlyLock = 3,
    PermanentlyUnlock = 4
}

/// <summary>
/// Enumeration of the tag memory banks.
/// </summary>
public enum TagMemoryBank : byte
{
    /// <summary>
    /// The numbers match the Gen2 memory bank codes. The Reserved bank holds the kill and access
    /// passwords.
    /// </summary>
    Reserved = 0,
    EPC = 1,
    TID = 2,
    User = 3
}
#endregion

#region Default MelreTix RLU UHF Reader Constants
/// <summary>
/// All codes are negative and sit in the -2xx band. GenericException at -299 closes the band, so
/// new specific codes fit between -206 and -298 without clashing.
/// </summary>
public static class UhfReaderManagerErrorCodes
{
    public const int EmptyResponse = -201;
    public const int InvalidResponseFormat = -202;
    public const int InvalidInput = -203;
    public const int DeviceCommandError = -204;
    public const int CorruptedResponse = -205;
    public const int GenericException = -299;
}

/// <summary>
/// Each value is a one-byte command code and must stay unique, or two operations would share one
/// code. The constants are grouped by function, not in numeric order.
/// </summary>
public static class UhfReaderCommandCode
{
    public const byte DeviceReset = 0x30;
    public const byte ReadFirmwareVersion = 0x34;
    public const byte FirmwareUpdate = 0x33;
    public const byte WriteRomParameters = 0x3d;
    public const byte ReadRomParameters = 0x3e;
    public const byte ResetRomParametersToDefault = 0x31;
    public const byte SetActivationStatus = 0x39;
    public const byte AutoTuningAntennas = 0xd4;
    public const byte ReadReflectedPower = 0xfe;
    public const byte GetInventory = 0x18;
    public const byte ProgramTagEpc = 0x1e;
    public const byte ReadTagData = 0x19;
    public const byte WriteTagData = 0x1a;
    public const byte SetLocks = 0x1b;
    public const byte KillTag = 0x1c;
    public const byte ReadBufferData = 0x06;
    public const byte ReadBufferDataCount = 0x07;
    public const byte ResetBuffer = 0x08;
    public const byte ProductCode = 0xe9;
}
#endregion
