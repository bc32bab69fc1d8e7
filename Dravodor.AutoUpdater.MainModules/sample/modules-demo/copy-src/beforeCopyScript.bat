#!/bin/sh
# Before-copy script of the CopyFolder step (a shell script on this machine).
mkdir -p "$TARGET_FOLDER"
echo "before copy: $SOURCE_FOLDER -> $TARGET_FOLDER (WorkFolder=$WorkFolder)" > "$TARGET_FOLDER/before-copy.txt"
