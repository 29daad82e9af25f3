@echo off
rem Asks the RCS to unconfigure Intel AMT on this system: Remote_Unconfigure.bat "<RCS address>"
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Remote_Unconfigure.log UnConfigure /RCSaddress "%~1"
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
