#!/bin/sh
# After-copy script of the CopyFolder step.
ls -R "$TARGET_FOLDER" > "$TARGET_FOLDER/after-copy.txt"
