#!/usr/bin/env python3
"""Stand-in Whisper model: writes a small model with random weights in whisper's ggml format.

Its transcripts are not words; it lets the agent's own path (buffering, decoding, the event,
the log, the hub) run where the real ggml-base.bin can't be downloaded.
Usage: make_model.py OUT_PATH
"""
import random
import struct
import sys

S = 32  # width of every layer
LAYERS = 4
N_VOCAB, AUDIO_CTX, TEXT_CTX, MELS, FFT = 51864, 1500, 448, 80, 201
rng = random.Random(1)


def tensor(out, name, dims):
    # ".weight" tensors of two or three dimensions are f16, the rest f32
    half = len(dims) >= 2 and name.endswith(".weight")
    count = 1
    for d in dims:
        count *= d
    values = [rng.uniform(-0.1, 0.1) for _ in range(count)]
    encoded = name.encode()
    out.write(struct.pack("<3i", len(dims), len(encoded), 1 if half else 0))
    out.write(struct.pack("<%di" % len(dims), *dims))
    out.write(encoded)
    out.write(struct.pack("<%d%s" % (count, "e" if half else "f"), *values))


def block(out, prefix, cross):
    parts = ["attn"] + (["cross_attn"] if cross else [])
    for ln in ["attn_ln", "mlp_ln"] + (["cross_attn_ln"] if cross else []):
        tensor(out, f"{prefix}{ln}.weight", [S])
        tensor(out, f"{prefix}{ln}.bias", [S])
    for part in parts:
        for proj in ["query", "key", "value", "out"]:
            tensor(out, f"{prefix}{part}.{proj}.weight", [S, S])
            if proj != "key":
                tensor(out, f"{prefix}{part}.{proj}.bias", [S])
    tensor(out, f"{prefix}mlp.0.weight", [S, 4 * S])
    tensor(out, f"{prefix}mlp.0.bias", [4 * S])
    tensor(out, f"{prefix}mlp.2.weight", [4 * S, S])
    tensor(out, f"{prefix}mlp.2.bias", [S])


def main(path):
    with open(path, "wb") as out:
        out.write(struct.pack("<I", 0x67676D6C))
        out.write(struct.pack("<11i", N_VOCAB, AUDIO_CTX, S, 1, LAYERS, TEXT_CTX, S, 1, LAYERS, MELS, 1))
        out.write(struct.pack("<2i", MELS, FFT))
        out.write(struct.pack("<%df" % (MELS * FFT), *[rng.uniform(0, 0.01) for _ in range(MELS * FFT)]))
        # the text tokens before the special ones; token 220 is the space
        words = 50256
        out.write(struct.pack("<i", words))
        for token in range(words):
            text = b" " if token == 220 else ("w%x" % token).encode()
            out.write(struct.pack("<I", len(text)) + text)
        tensor(out, "encoder.positional_embedding", [S, AUDIO_CTX])
        tensor(out, "encoder.conv1.weight", [3, MELS, S])
        tensor(out, "encoder.conv1.bias", [1, S])
        tensor(out, "encoder.conv2.weight", [3, S, S])
        tensor(out, "encoder.conv2.bias", [1, S])
        tensor(out, "encoder.ln_post.weight", [S])
        tensor(out, "encoder.ln_post.bias", [S])
        for i in range(LAYERS):
            block(out, f"encoder.blocks.{i}.", False)
        tensor(out, "decoder.positional_embedding", [S, TEXT_CTX])
        tensor(out, "decoder.token_embedding.weight", [S, N_VOCAB])
        tensor(out, "decoder.ln.weight", [S])
        tensor(out, "decoder.ln.bias", [S])
        for i in range(LAYERS):
            block(out, f"decoder.blocks.{i}.", True)


if __name__ == "__main__":
    main(sys.argv[1])
