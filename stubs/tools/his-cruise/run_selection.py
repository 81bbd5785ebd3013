# Stand-in for his-cruise's run_selection.py, the assistant's recognition of a screen selection,
# which is not in this repository. It recognises nothing: it reads the PNG it is given and prints
# its width x height in pixels and its size in bytes.
import struct
import sys

with open(sys.argv[1], "rb") as f:
    data = f.read()
if data[:8] != b"\x89PNG\r\n\x1a\n":
    sys.exit("不是 PNG 文件: " + sys.argv[1])
# The IHDR chunk comes first; its width and height follow the chunk's length and name.
width, height = struct.unpack(">II", data[16:24])
print("%d × %d 像素，%d 字节" % (width, height, len(data)))
