#!/usr/bin/python3
"""Makes a STAND-IN for RavenVoice's voice model, not a trained voice: model.onnx and voices.bin.

The model takes the inputs that Synth.Run feeds and gives each token round(3 * dur / speed + dadd)
frames of 600 samples at 24 kHz: silence for ids below 16 (padding, punctuation, the space), else a
sine of amplitude 0.3 at 120 Hz * pitch * the token's tpitch. voices.bin holds 58 voices in the
layout Synth reads (header -100000 - n; per voice 256 floats, pitch, effect amount, five delivery
values). Run with Debian's python3-onnx: /usr/bin/python3 stubs/voice-model/make.py
"""
import os
import struct

import numpy as np
import onnx
from onnx import TensorProto as T, helper as h, numpy_helper

here = os.path.dirname(os.path.abspath(__file__))


def const(name, value, kind=np.int64):
    return h.make_node("Constant", [], [name], value=numpy_helper.from_array(np.array(value, kind), name))


nodes = [
    const("three", 3.0, np.float32), const("zero", 0, np.int64), const("one", 1, np.int64),
    const("flat", [-1]), const("col", [-1, 1]), const("row", [1, -1]), const("axis0", 0),
    const("axis1", [1]), const("frame", [1, 600]), const("first_voiced", 16),
    const("base_hz", 120.0, np.float32), const("two_pi_over_sr", 2 * np.pi / 24000, np.float32),
    const("amp", 0.3, np.float32),
    # frames per token
    h.make_node("Mul", ["dur", "three"], ["d3"]),
    h.make_node("Div", ["d3", "speed"], ["ds"]),
    h.make_node("Add", ["ds", "dadd"], ["dn"]),
    h.make_node("Relu", ["dn"], ["dp"]),
    h.make_node("Round", ["dp"], ["dr"]),
    h.make_node("Reshape", ["dr", "flat"], ["df"]),
    h.make_node("Cast", ["df"], ["/duration_encoder/Cast_output_0"], to=T.INT64),
    # the token that each frame belongs to: how many token ends lie at or before it
    h.make_node("CumSum", ["/duration_encoder/Cast_output_0", "axis0"], ["ends"]),
    h.make_node("ReduceSum", ["/duration_encoder/Cast_output_0"], ["nframes"], keepdims=0),
    h.make_node("Range", ["zero", "nframes", "one"], ["fi"]),
    h.make_node("Reshape", ["fi", "col"], ["fcol"]),
    h.make_node("Reshape", ["ends", "row"], ["erow"]),
    h.make_node("GreaterOrEqual", ["fcol", "erow"], ["past"]),
    h.make_node("Cast", ["past"], ["pasti"], to=T.INT64),
    h.make_node("ReduceSum", ["pasti", "axis1"], ["tok_of_frame"], keepdims=0),
    # per token: frequency and whether it sounds
    h.make_node("Reshape", ["tpitch", "flat"], ["tp"]),
    h.make_node("Mul", ["tp", "pitch"], ["tpp"]),
    h.make_node("Mul", ["tpp", "base_hz"], ["hz"]),
    h.make_node("Reshape", ["tokens", "flat"], ["ids"]),
    h.make_node("GreaterOrEqual", ["ids", "first_voiced"], ["voiced_b"]),
    h.make_node("Cast", ["voiced_b"], ["voiced"], to=T.FLOAT),
    h.make_node("Mul", ["voiced", "amp"], ["gain"]),
    # per frame, then per sample
    h.make_node("Gather", ["hz", "tok_of_frame"], ["hz_f"]),
    h.make_node("Gather", ["gain", "tok_of_frame"], ["gain_f"]),
    h.make_node("Reshape", ["hz_f", "col"], ["hz_c"]),
    h.make_node("Reshape", ["gain_f", "col"], ["gain_c"]),
    h.make_node("Expand", ["hz_c", "frame"], ["hz_e"]),
    h.make_node("Expand", ["gain_c", "frame"], ["gain_e"]),
    h.make_node("Reshape", ["hz_e", "flat"], ["hz_s"]),
    h.make_node("Reshape", ["gain_e", "flat"], ["gain_s"]),
    h.make_node("Shape", ["hz_s"], ["audio_lengths"]),
    h.make_node("ReduceSum", ["audio_lengths"], ["nsamples"], keepdims=0),
    h.make_node("Range", ["zero", "nsamples", "one"], ["n"]),
    h.make_node("Cast", ["n"], ["nf"], to=T.FLOAT),
    h.make_node("Mul", ["nf", "hz_s"], ["cycles"]),
    h.make_node("Mul", ["cycles", "two_pi_over_sr"], ["phase"]),
    h.make_node("Sin", ["phase"], ["wave"]),
    h.make_node("Mul", ["wave", "gain_s"], ["audio"]),
]
inputs = [
    h.make_tensor_value_info("tokens", T.INT64, [1, "L"]),
    h.make_tensor_value_info("voice", T.FLOAT, [1, 256]),
    h.make_tensor_value_info("speed", T.FLOAT, [1]),
    h.make_tensor_value_info("intonation", T.FLOAT, [1]),
    h.make_tensor_value_info("pitch", T.FLOAT, [1]),
    h.make_tensor_value_info("dur", T.FLOAT, [1, "L"]),
    h.make_tensor_value_info("dadd", T.FLOAT, [1, "L"]),
    h.make_tensor_value_info("tpitch", T.FLOAT, [1, "L"]),
]
outputs = [
    h.make_tensor_value_info("audio", T.FLOAT, ["N"]),
    h.make_tensor_value_info("audio_lengths", T.INT64, [1]),
    h.make_tensor_value_info("/duration_encoder/Cast_output_0", T.INT64, ["L"]),
]
model = h.make_model(h.make_graph(nodes, "stand_in_voice", inputs, outputs),
                     opset_imports=[h.make_opsetid("", 13)], producer_name="stand-in")
model.ir_version = 8
onnx.checker.check_model(model)
onnx.save(model, os.path.join(here, "model.onnx"))

# 58 voices: Rhythm.CharOf gives a raven character to voices 0-57.
n = 58
with open(os.path.join(here, "voices.bin"), "wb") as f:
    f.write(struct.pack("<i", -100000 - n))
    for v in range(n):
        f.write(np.sin(np.arange(256, dtype=np.float32) * (v + 1) * 0.01).astype("<f4").tobytes())
        pitch = 0.85 + 0.3 * v / (n - 1)
        fx = 0.6 if v % 10 == 5 else 0.0          # voices 5, 15, 25, 35, 45, 55 have the effect
        delivery = [1.0 + 0.05 * np.sin(v + k) for k in range(5)]
        f.write(struct.pack("<7f", pitch, fx, *delivery))
