@echo off
rem Asks the RCS to move Intel AMT from Client Control Mode to Admin Control Mode:
rem Move_To_ACM.bat "<RCS address>"
setlocal
cd /d "%~dp0"
ACUConfig.exe /Output File Move_To_ACM.log MoveToACM "%~1"
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
