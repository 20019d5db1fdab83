# Stand-in for upload_ovh.py, the upload to OVH object storage.
# Usage: python upload_ovh.py <file> <container> <folder> <name>
# Copies the file into /var/lib/sarv-stubs/ovh/<container>/<folder>/<name>.
import os, shutil, sys

source, container, folder, name = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4]
target = os.path.join("/var/lib/sarv-stubs/ovh", container, folder)
os.makedirs(target, exist_ok=True)
shutil.copyfile(source, os.path.join(target, name))
print("uploaded", os.path.join(target, name))
