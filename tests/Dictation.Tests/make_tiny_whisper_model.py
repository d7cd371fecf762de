#!/usr/bin/env python3
"""Writes a tiny ggml Whisper model with random weights: make_tiny_whisper_model.py OUT.bin

No registry serves a Whisper model, so the tests load this one. It has the real file layout
(hparams, mel filters, vocabulary, tensors) at a very small width. Its decoder ends in a fixed
vector that favours one text token, so any audio transcribes to a run of "I" (uniform noise
would only ever pick timestamps and give empty text). The vocabulary holds a " " token, which
whisper.cpp looks up and aborts without.
"""
import random, struct, sys

N_VOCAB, N_AUDIO_CTX, N_TEXT_CTX, N_MELS, N_FFT = 51864, 1500, 64, 80, 201
STATE, HEADS, LAYERS = 32, 1, 1
rng = random.Random(7)


def tensor(out, name, *ne, values=None):
    n = 1
    for d in ne:
        n *= d
    # Weight matrices and convolutions are f16 (ftype 1), the rest f32, as whisper.cpp expects.
    f16 = name.endswith(".weight") and len(ne) > 1
    out.write(struct.pack("<iii", len(ne), len(name), int(f16)) + struct.pack(f"<{len(ne)}i", *ne) + name.encode())
    out.write(struct.pack(f"<{n}{'e' if f16 else 'f'}", *(values or [rng.uniform(-0.05, 0.05) for _ in range(n)])))


def block(out, prefix, cross):
    s = STATE
    parts = ["attn"] + (["cross_attn"] if cross else [])
    for p in parts:
        tensor(out, f"{prefix}.{p}_ln.weight", s)
        tensor(out, f"{prefix}.{p}_ln.bias", s)
        for w in ("query", "key", "value", "out"):
            tensor(out, f"{prefix}.{p}.{w}.weight", s, s)
            if w != "key":
                tensor(out, f"{prefix}.{p}.{w}.bias", s)
    tensor(out, f"{prefix}.mlp_ln.weight", s)
    tensor(out, f"{prefix}.mlp_ln.bias", s)
    tensor(out, f"{prefix}.mlp.0.weight", s, 4 * s)
    tensor(out, f"{prefix}.mlp.0.bias", 4 * s)
    tensor(out, f"{prefix}.mlp.2.weight", 4 * s, s)
    tensor(out, f"{prefix}.mlp.2.bias", s)


with open(sys.argv[1], "wb") as out:
    out.write(struct.pack("<I", 0x67676D6C))
    out.write(struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, STATE, HEADS, LAYERS,
                          N_TEXT_CTX, STATE, HEADS, LAYERS, N_MELS, 1))
    out.write(struct.pack("<ii", N_MELS, N_FFT) + bytes(4 * N_MELS * N_FFT))
    words = [b" "] + [bytes([c]) for c in range(33, 127)]
    out.write(struct.pack("<i", len(words)))
    for w in words:
        out.write(struct.pack("<I", len(w)) + w)
    tensor(out, "encoder.positional_embedding", STATE, N_AUDIO_CTX)
    tensor(out, "encoder.conv1.weight", 3, N_MELS, STATE)
    tensor(out, "encoder.conv1.bias", 1, STATE)
    tensor(out, "encoder.conv2.weight", 3, STATE, STATE)
    tensor(out, "encoder.conv2.bias", 1, STATE)
    tensor(out, "encoder.ln_post.weight", STATE)
    tensor(out, "encoder.ln_post.bias", STATE)
    for i in range(LAYERS):
        block(out, f"encoder.blocks.{i}", cross=False)
    tensor(out, "decoder.positional_embedding", STATE, N_TEXT_CTX)
    favoured = 1 + ord("I") - 33  # index of "I" in the word list
    embedding = [rng.uniform(-0.05, 0.05) for _ in range(STATE * N_VOCAB)]
    embedding[favoured * STATE:(favoured + 1) * STATE] = [1.0] * STATE
    tensor(out, "decoder.token_embedding.weight", STATE, N_VOCAB, values=embedding)
    tensor(out, "decoder.ln.weight", STATE, values=[0.0] * STATE)
    tensor(out, "decoder.ln.bias", STATE, values=[1.0] * STATE)
    for i in range(LAYERS):
        block(out, f"decoder.blocks.{i}", cross=True)
