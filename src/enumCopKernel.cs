using System;

namespace CANopenDotNET
{
	public enum enumCopKernel
	{
		kSuccessful									= 0x0000,	///< \brief No Error

		//	---------- object dictionary ----------
		kIllegalInstance							= 0x0001,	///< \brief Error within obdInit()
		kInvalidInstanceParam						= 0x0002,	///< \brief Error within obdInit()
		kNoFreeInstance								= 0x0003,	///< \brief Error within obdInit()
		kWrongSignature								= 0x0004,	///< \brief Error within obdInitRam()
		kUnsupportedBtrTable						= 0x0005,	///< \brief Error within obdInitRam()
		kUnsupportedBtrIndex						= 0x0006,	///< \brief Error within obdInitRam()
		kInvalidNodeId								= 0x0007,	///< \brief Error within obdInitRam()

		//  ---------- global ----------
		kNoResource									= 0x0008,	///< \brief No resource for execution
		kInvalidParam								= 0x0009,	///< \brief Invalid parameter given by caller

		//	---------- cdrv manager ----------
		kCdrvNoMsg									= 0x0010,	///< \brief No message in buffer 
		kCdrvMsgHigh								= 0x0011,	///< \brief  Message of higher priority in buffer
		kCdrvMsgLow									= 0x0012,	///< \brief  Message of lower priority in buffer
		kCdrvInitError								= 0x0013,	///< \brief  Another task allready locked the CAN-driver
		kCdrvNoFreeChannel							= 0x0014,	///< \brief  driver does not support more channel
		kCdrvTxBuffHighOverrun						= 0x0015,	///< \brief  Transmit-buffer for messages of high-priority overrun.
		kCdrvTxBuffLowOverrun						= 0x0016,	///< \brief  Transmit-buffer for messages of low-priority overrun.
		kCdrvIllegalBdi								= 0x0017,	///< \brief  Illegal Baudrate-Index
		kCdrvBusy									= 0x0018,	///< \brief  Busy. Try again later
		kCdrvInvalidDriverType						= 0x0019,
		kCdrvDriverNotFound							= 0x001A,
		kCdrvInvalidBaseAddress						= 0x001B,
		kCdrvInvalidParam							= 0x001C,
		kCdrvInvalidDevNumber						= 0x001D,
		kCdrvDevAlreadyInUse						= 0x001E,
		kCdrvHostOsError							= 0x001F,

		//	---------- cob manager ----------
		kCobNoFreeEntry								= 0x0020,	///< \brief After calling cobInit() this error is returned if no free entry is found.
		kCobAlreadyExist							= 0x0021,	///< \brief After calling cobInit() this error is returned if same entry with same identifier is found.
		kCobIllegalHdl								= 0x0022,	///< \brief After calling cobInit() this error is returned if the calling entry has a illegal handle.
		kCobIllegalCanId							= 0x0023,	///< \brief After calling cobInit().
		kCobInvalidCanId							= 0x0024,	///< \brief After trying to add filter with invalid identifier.
		kCobCdrvStateSet							= 0x0025,	///< \brief Cob-state could not be set in cnfCobConnect().
		kCobNoFreeEntryHighBuf                      = 0x0026,	///< \brief Cob for reception has no free entry for storing COB in high buffer.
		kCobOwnId									= 0x0027,   ///< \brief  Cob is created with own Identifier
		kCobWrongCobType							= 0x0028,
		kCobRestrictedCanId							= 0x0029,

		//	---------- object dictionary ----------
		kObdIllegalPart								= 0x0030,	///< \brief Invalid area in OD
		kObdIndexNotExist							= 0x0031,	///< \brief Object index dose not exist
		kObdSubindexNotExist						= 0x0032,	///< \brief Objekt subindex dose not exist
		kObdReadViolation							= 0x0033,	///< \brief Read Access to a write Object
		kObdWriteViolation							= 0x0034,	///< \brief Write Access to a read Object
		kObdAccessViolation							= 0x0035,	///< \brief Write Access to a constant Object
		kObdUnknownObjectType						= 0x0036,	///< \brief Internal structure error ( can not occur )
		kObdVarEntryNotExist						= 0x0037,	///< \brief Object is longer than 4 byte
		kObdValueToLow								= 0x0038,	///< \brief Written value to low
		kObdValueToHigh								= 0x0039,	///< \brief Written value to high
		kObdValueLengthError						= 0x003A,	///< \brief Given variable to write/read is not large enough
		kObdIllegalFloat							= 0x003B,	///< \brief Value of float, do not specified in IEC 559
		kObdWrongOdBuilderKey						= 0x003f,

		//	---------- nmt ----------
		kNmtUnknownCommand							= 0x0040,
		kNmtLifeguardVsHeartbeat					= 0x0041,
		kNmtBootupNotPossible						= 0x0042,
		kNmtHbcWrongCfg								= 0x0043,
		kNmtmSlaveNodeExist							= 0x0044,
		kNmtmNoFreeSlaveEntry						= 0x0045,
		kNmtmSlaveEntryNotExist						= 0x0046,
		kNmtStateError								= 0x0047,
		kNmtmInvalidSlaveNodeId						= 0x0048,

		// ---------- sdoc ----------

		kSdocInitError								= 0x0050,
		kSdocInvalidParam							= 0x0051,
		kSdocClientNotExist							= 0x0052,
		kSdocBusy									= 0x0053,
		kSdocTransferError							= 0x0054,
		kSdocWrongMultiplexor						= 0x0055,
		kSdocEntryAlreadyDefined					= 0x0056,
		kSdocNoFreeEntry							= 0x0057,
		kSdocConfigOrder							= 0x0058,

		// ---------- sdos ----------

		kSdosInitError								= 0x0060,
		kSdosServerNotExist							= 0x0061,
		kSdosBusy									= 0x0062,
		kSdosSizeMismatch							= 0x0063,
		kSdosNoFreeEntry							= 0x0064,
		kSdosEntryAlreadyDefined					= 0x0065,
		kSdosConfigOrder							= 0x0066,
		kSdosWrongDlc								= 0x0067,
		kSdosWrongCcs								= 0x0068,

		// ---------- pdo ----------

		kPdoNotExist								= 0x0070,
		kPdoLengthExceeded							= 0x0071,
		kPdoGranularityMismatch						= 0x0072,
		kPdoInitError								= 0x0073,
		kPdoErrorPdoEncode							= 0x0074,
		kPdoErrorPdoDecode							= 0x0075,
		kPdoErrorSend								= 0x0076,
		kPdoErrorSyncWin							= 0x0077,
		kPdoErrorMapp								= 0x0078,
		kPdoVarNotFound								= 0x0079,
		kPdoErrorEmcyPdoLen							= 0x007A,
		kPdoWriteConstObject						= 0x007B,
		kPdoErrorRxEventTimer						= 0x007C,

		// ---------- lss server ----------
		kLsssResetNode								= 0x0080,
		kLsssInvalidNodeId							= 0x0081,

		// ---------- emcy ----------
		kEmccNoFreeProducerEntry					= 0x0090,
		kEmccNodeIdNotExist							= 0x0091,
		kEmccNodeIdInvalid							= 0x0092,
		kEmccNodeIdExist							= 0x0093,

		// ---------- dyn ----------
		kDynNoMemory								= 0x00a0,
		kDynInvalidConfig							= 0x00a1,

		// ---------- hbc ----------
		kHbcEntryNotExist							= 0x00B0,
		kHbcEntryAlreadyExist						= 0x00B1,
		kHbcNoFreeEntry								= 0x00B2,

		// ---------- cfm ----------
		kCfgMaConfigError							= 0x00C0,
		kCfgMaSdocTimeOut							= 0x00C1,
		kCfgMaNoErrorCb								= 0x00C2,
		kCfgMaNoFreeConfig							= 0x00C3,
		kCfgMaNoConfigData							= 0x00C4,
		kCfgMaInvaildSdoc							= 0x00C5,
		kCfgMaConfigwithErrors						= 0x00C6,
		
		// ---------- lssm ----------
		kLssmIllegalMode							= 0x00D0,
		kLssmIllegalState							= 0x00D1,
		kLssmBusy									= 0x00D2,
		kLssmIllegalCmd								= 0x00D3,
		kLssmTimeout								= 0x00D4,
		kLssmErrorInConfirm							= 0x00D5,

		// ---------- ccm ----------
		kCcmStoreUnvalidState							= 0x00E0,
		kCcmStoreHwError								= 0x00E1,

		// ---------- srdo ----------
		kSrdoNotExist								= 0x100,
		kSrdoGranularityMismatch					= 0x101,
		kSrdoCfgTimingError							= 0x102,
		kSrdoCfgIdError								= 0x103,
		kSrdoCfgCrcError							= 0x104,
		kSrdoNmtError								= 0x105,
		kSrdoInvalidCfg								= 0x106,
		kSrdoInvalid								= 0x107,
		kSrdoRxTxConflict							= 0x108,
		kSrdoIllegalCanId							= 0x109,
		kSrdoCanIdAlreadyInUse						= 0x10a,
		kSrdoNotInOrder								= 0x10b,
		kSrdoSctTimeout								= 0x10c,
		kSrdoSrvtTimeout							= 0x10d,
		kSrdoCanIdNotValid							= 0x10e,
		kSrdoDlcNotValid							= 0x10f,
		kSrdoErrorMapp								= 0x110,
		kSrdoDataError								= 0x111,
		kSrdoLengthExceeded 						= 0x112,
		kSrdoNotHandledInApp						= 0x113,
		kSrdoOverrun								= 0x114,

		// ---------- sdom ----------
		kSdomBusy									= 0x0121, // 289
		kSdomInternStructFull						= 0x0122, // 290
		kSdomErrorCbInternError						= 0x0123, // 291
		kSdomErrorCbCopError						= 0x0124, // 292

		// ---------- sdo replicator ----------
		kSrdBusy									= 0x130,
		kSrdNotRegistered							= 0x131,
		kSrdNoAnswerSdom							= 0x132,
		kSrdNotMasterMode							= 0x133,
		kSrdNotDynConnection						= 0x134,
		kSrdSdomNotUndefSdoc						= 0x135,

		// ---------- manager ----------
		kMgrTaskDeferred							= 320,
		kMgrInvalidOperation						= 321,
		kMgrInvalidParam							= 322,
		kMgrNoFreeEntry								= 324,
		kMgrNodeBusy								= 325,
		kMgrSdocTypeAutoRunning						= 326
	}

}
