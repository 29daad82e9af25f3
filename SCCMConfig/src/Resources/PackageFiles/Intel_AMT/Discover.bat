@echo off
rem Gets the Intel AMT and host platform data of this system: Discover.bat
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Discovery.log SystemDiscovery
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
