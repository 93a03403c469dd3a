-- Stand-in for the engine database's rows: one sample engine (vehicle 100, serial SN12345), the engine that
-- stubs/PRIVIVAN.Win32/SimulatedEcus.sample.json simulates and the web stand-in's sample data names. Run after Schema.sql.

-- The engine list at access level 1 (release level 3, default, calibration expiration date before the search date),
-- its manual and its engine controller (ECU 10, application 1, J1939 address 00 from its data items).
INSERT INTO EFI_Vehicle(EFI_Vehicle_ID,EFI_ECU_ID,ECUTypeTag,ProductLine,ModelYear,Model,MfgPartNum,BrandTag,ReleaseLevel,IsDefault,W3Url)
 VALUES(100,10,'Cummins','PL','2016','M100','SPEC-77','BRIV',3,1,'http://127.0.0.1:8765/manuals/m100.html');
INSERT INTO EFI_VehicleCalibrationExpirationDate(EFI_Vehicle_ID,ExpirationDate) VALUES(100,'2000-01-01');
INSERT INTO EFI_Application(EFI_Application_ID,ECUDescriptionAbbreviation) VALUES(1,'ECU_ENGINE');
INSERT INTO EFI_ECU(EFI_ECU_ID,EFI_Vehicle_ID,Application_ID,ECUInstanceDescriptionTag) VALUES(10,100,1,'ECU_ENGINE');

-- Identification fields (EFI_ECU rows: memory address, length, display) and their data items (ECU_ID = field,
-- EFI_ECU_ID = the ECU that holds it, tag, access level).
INSERT INTO EFI_ECU(EFI_ECU_ID,EFI_Vehicle_ID,ECUInstanceDescriptionTag,ECUInstanceStartAddress,ECUInstanceDataLength,ECUInstanceDisplayMethod)
 VALUES(20,100,'ID_SERIAL','1020',10,'ascii'),(21,100,'ID_CAL','1010',4,'hex|decimal'),
 (22,100,'ID_SPEC','1030',10,'ascii'),(23,100,'ID_SOFTWARE','1000',16,'ascii');
INSERT INTO EFI_DataItem(EFI_DataItem_ID,ECU_ID,EFI_ECU_ID,EFI_Vehicle_ID,DataItemDescriptionAbbreviation,IsNotAccessible,ECUAddress)
 VALUES(9001,20,10,100,'PublicSerialNumberIDTagName',0,'00'),(9002,21,10,100,'CAL_ID',0,'00'),
 (9003,22,10,100,'EngineSpecNumberTagName',0,'00'),(9004,23,10,100,'SoftwareIDTagName',0,'00');

-- Live data items, both in the default set: the PGN each is read from (RequestID) and its bits (EFI_DataLabel),
-- which also place it in a freeze frame; coolant temperature is shown in degf when the units are not metric.
INSERT INTO EFI_DataItem(EFI_DataItem_ID,DataItem_ID,ECU_ID,EFI_ECU_ID,Application_ID,DataItemName,DataItemDescriptionAbbreviation,
 DataItemAdditionalInformation,DataItemUnits,UnitsToBeConvertedTagString,IsNotAccessible,IsDefault,ECUAddress,RequestID)
 VALUES(685,685,10,10,1,'COOLANT_TEMP','COOLANT_TEMP','Coolant Temperature','degc','degf',0,1,'00',65262),
 (190,190,10,10,1,'ENGINE_SPEED','ENGINE_SPEED','Engine Speed','rpm',NULL,0,1,'00',61444);
INSERT INTO EFI_DataLabel(EFI_DataLabel_ID,IoMsgStartOffset,IoMsgBitLength) VALUES(1,0,8),(2,24,16);
INSERT INTO EFI_DataItemInputSignal(DataItem_ID,EFI_DataItem_ID,ECU_ID,EFI_DataLabel_ID) VALUES(685,685,10,1),(190,190,10,2);
INSERT INTO EFI_UnitsByEFI_Unit(UnitsPropertiesID,UnitsTagString) VALUES(1,'degc'),(2,'degf');
INSERT INTO EFI_UnitsConversion(FromUnitsID,ToUnitsID,ScaleValue,Offset) VALUES(1,2,1.8,32);

-- The sample ECU's trouble codes (SPN 110 FMI 4 active, FMI 0 previously active) and their texts.
INSERT INTO EFI_CodeByEcuApplication(EFI_CodeByApp_ID,ID,Application_ID,Code,ConversionType,SPN,FMI)
 VALUES(500,'1',1,'P0117',1,110,4),(501,'2',1,'P0217',1,110,0);
INSERT INTO DescriptionSource(DescriptionSourceID,SourceTag) VALUES(1,'TC_P0117'),(2,'TC_P0217');
INSERT INTO EFI_CodeSetByVehicle(EFI_CodeByApp_ID,Vehicle_ID,CodeDescSrc_ID) VALUES(500,100,1),(501,100,2);

-- Output test 1 (the one that shows the coolant temperature): one step that drives data item 685's output.
INSERT INTO EFI_CommandSource(EFI_CommandSource_ID,CommandSourceTag) VALUES(1,'Brivetia_TEST');
INSERT INTO EFI_ControllerModeBySource(EFI_Vehicle_ID,EFI_CommandSource_ID,IsNotAccessible) VALUES(100,1,0);
INSERT INTO OutputStateTest(OutputStateTest_ID,Vehicle_ID,TestName,FailDescriptionTag,TestDescriptionTag,ModeEnabledList,IsNotAccessible)
 VALUES(1,100,'Fan','TST_FAN_FAIL','TST_FAN_DESC','TST_FAN',0);
INSERT INTO DescriptionSource(DescriptionSourceID,SourceTag,SourceValue,SourceType) VALUES(3,'EFI_OUT_FAN',1,0);
INSERT INTO OutputStateTestCmd(OutputStateTestCmd_ID,OutputStateTest_ID,EFI_DataItem_ID,Output_ID,StepNumber,StepPassConditionMinimum,
 StepPassConditionMaximum,StepDelaysTimeMS) VALUES(1,1,685,1,1,1,1,5000);

-- Texts.
INSERT INTO Language(TagName,TagString,Description) VALUES('ECU_ENGINE','Engine Controller','Engine Controller'),
 ('ID_SERIAL','Serial Number','Serial Number'),('ID_CAL','Calibration','Calibration'),('ID_SPEC','Spec Number','Spec Number'),
 ('ID_SOFTWARE','Software','Software'),('PublicSerialNumberIDTagName','Engine serial number','Engine serial number'),
 ('CAL_ID','Calibration ID','Calibration ID'),('EngineSpecNumberTagName','Engine spec number','Engine spec number'),
 ('SoftwareIDTagName','Software version','Software version'),
 ('COOLANT_TEMP','Coolant temperature','Coolant temperature'),('ENGINE_SPEED','Engine speed','Engine speed'),
 ('TC_P0117','Coolant temperature sensor circuit low','Coolant temperature sensor circuit low'),
 ('TC_P0217','Engine coolant over temperature','Engine coolant over temperature'),
 ('TST_FAN','Cooling fan','Cooling fan'),('TST_FAN_DESC','Runs the cooling fan; the coolant temperature is shown','Runs the cooling fan; the coolant temperature is shown'),
 ('TST_FAN_FAIL','The cooling fan does not run','The cooling fan does not run'),('EFI_OUT_FAN','Fan on','Fan on');
