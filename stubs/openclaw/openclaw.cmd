@ECHO off
REM Stand-in for the launcher that npm writes for OpenClaw on Windows: it runs the
REM package's bin entry with the Node.js beside it. DrabeNor never runs this file itself:
REM CommandRunner resolves node_modules\openclaw\package.json and runs node with the entry.
"%~dp0node.exe" "%~dp0node_modules\openclaw\openclaw.mjs" %*
