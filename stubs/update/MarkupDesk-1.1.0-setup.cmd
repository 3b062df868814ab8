@echo off
rem Stand-in for the installer named by the sample update feed (stubs/update/update.json):
rem started through the shell after the download, it shows where the update was saved.
echo MarkupDesk 1.1.0 sample installer, downloaded to %~f0
echo Nothing is installed; this file only proves the download and start worked.
pause
