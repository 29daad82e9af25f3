@echo off
rem Unconfigures Intel AMT on this system: Unconfigure.bat
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Unconfigure.log UnConfigure
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
