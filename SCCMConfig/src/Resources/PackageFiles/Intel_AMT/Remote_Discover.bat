@echo off
rem Gets the Intel AMT and host platform data of this system and sends it to the RCS:
rem Remote_Discover.bat "<RCS address>"
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Remote_Discover.log SystemDiscovery /ReportToRCS /RCSaddress "%~1"
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
