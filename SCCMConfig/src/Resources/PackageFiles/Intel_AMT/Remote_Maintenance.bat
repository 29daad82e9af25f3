@echo off
rem Asks the RCS to run the maintenance tasks of one of its profiles:
rem Remote_Maintenance.bat "<RCS address>" "<profile name>"
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Remote_Maintenance.log MaintainViaRCSOnly "%~1" "%~2"
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
