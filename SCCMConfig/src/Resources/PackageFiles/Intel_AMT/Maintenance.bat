@echo off
rem Runs the maintenance tasks of a profile from this package: Maintenance.bat "<profile>"
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Maintenance.log MaintainAMT "%~1" /DecryptionPassword %_DecryptionPassword%
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
