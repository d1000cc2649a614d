#!/usr/bin/python3
"""Makes the tiny stand-in models the AI tests load: the real files' names, inputs and outputs, a few
hundred bytes each. Run with Debian's python3-onnx (1.12): /usr/bin/python3 make_models.py

CLIP (clip/): the vision side gives a picture's mean colour (CLIP-normalised) as its vector; the text side
the mean of its tokens' vectors, where red/sunset, green/forest and blue/sea point along R, G and B.
YuNet (faces/): a face wherever a 32x32 cell of the 640 input is bright in some colour (stride 32 only), a
64-pixel box on the cell's centre with the landmarks where SFace's template wants them.
SFace (faces/): the aligned face's mean colour, as 128 numbers, so faces of one colour are one person.
"""
import json, math, os
import numpy as np
import onnx
from onnx import helper as h, numpy_helper as nh, TensorProto as T

here = os.path.dirname(os.path.abspath(__file__))

def save(graph, path):
    model = h.make_model(graph, opset_imports=[h.make_opsetid("", 17)], producer_name="prinotor-tests")
    model.ir_version = 8
    onnx.checker.check_model(model)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    onnx.save(model, path)

def const(name, array):
    return nh.from_array(np.asarray(array), name)

# ---- CLIP vision: pixel_values [1,3,224,224] -> image_embeds [1,3]
save(h.make_graph(
    [h.make_node("GlobalAveragePool", ["pixel_values"], ["pooled"]),
     h.make_node("Flatten", ["pooled"], ["image_embeds"])],
    "clip_vision",
    [h.make_tensor_value_info("pixel_values", T.FLOAT, [1, 3, 224, 224])],
    [h.make_tensor_value_info("image_embeds", T.FLOAT, [1, 3])]),
    os.path.join(here, "clip", "vision_model_quantized.onnx"))

# ---- CLIP tokenizer files and text side: input_ids [1,77] int64 -> text_embeds [1,3]
words = {"sunset": 0, "forest": 1, "green": 1, "red": 0, "blue": 2, "sea": 2}
vocab = {"<|startoftext|>": 0, "<|endoftext|>": 1}
table = [[0, 0, 0], [0, 0, 0]]
merges = ["#version: 0.2"]
for word, axis in words.items():
    vocab[word + "</w>"] = len(table)
    table.append([1.0 if i == axis else 0.0 for i in range(3)])
    parts = list(word[:-1]) + [word[-1] + "</w>"]
    while len(parts) > 1:
        merges.append(parts[0] + " " + parts[1])
        parts = [parts[0] + parts[1]] + parts[2:]
with open(os.path.join(here, "clip", "vocab.json"), "w") as f:
    json.dump(vocab, f)
with open(os.path.join(here, "clip", "merges.txt"), "w") as f:
    f.write("\n".join(merges) + "\n")
save(h.make_graph(
    [h.make_node("Gather", ["table", "input_ids"], ["tokens"], axis=0),
     h.make_node("ReduceMean", ["tokens"], ["text_embeds"], axes=[1], keepdims=0)],
    "clip_text",
    [h.make_tensor_value_info("input_ids", T.INT64, [1, 77])],
    [h.make_tensor_value_info("text_embeds", T.FLOAT, [1, 3])],
    [const("table", np.array(table, np.float32))]),
    os.path.join(here, "clip", "text_model_quantized.onnx"))

# ---- YuNet: input [1,3,640,640] -> cls_/obj_/bbox_/kps_{8,16,32}
template = [38.2946, 51.6963, 73.5318, 51.5014, 56.0252, 71.7366, 41.5493, 92.3655, 70.7299, 92.2041]
nodes = [h.make_node("ReduceMax", ["input"], ["bright"], axes=[1], keepdims=1),
         h.make_node("Div", ["bright", "full"], ["unit"]),
         h.make_node("AveragePool", ["unit"], ["cells"], kernel_shape=[32, 32], strides=[32, 32])]
inits = [const("full", np.array(255, np.float32)),
         const("box", np.array([0.5, 0.5, math.log(2), math.log(2)], np.float32)),
         const("kps", np.array([0.5 + (t - 56) / 56 for t in template], np.float32))]
outputs = []
for stride in (8, 16, 32):
    n = (640 // stride) ** 2
    inits += [const(f"shape{stride}", np.array([1, n, 1], np.int64)),
              const(f"shape{stride}_4", np.array([1, n, 4], np.int64)),
              const(f"shape{stride}_10", np.array([1, n, 10], np.int64))]
    if stride == 32:
        nodes.append(h.make_node("Reshape", ["cells", "shape32"], ["cls_32"]))
    else:
        nodes.append(h.make_node("ConstantOfShape", [f"shape{stride}"], [f"cls_{stride}"],
                                 value=h.make_tensor("zero", T.FLOAT, [1], [0.0])))
    nodes += [h.make_node("Identity", [f"cls_{stride}"], [f"obj_{stride}"]),
              h.make_node("Expand", ["box", f"shape{stride}_4"], [f"bbox_{stride}"]),
              h.make_node("Expand", ["kps", f"shape{stride}_10"], [f"kps_{stride}"])]
    outputs += [h.make_tensor_value_info(f"{k}_{stride}", T.FLOAT, [1, n, w]) for k, w in (("cls", 1), ("obj", 1), ("bbox", 4), ("kps", 10))]
save(h.make_graph(nodes, "yunet", [h.make_tensor_value_info("input", T.FLOAT, [1, 3, 640, 640])], outputs, inits),
     os.path.join(here, "faces", "face_detection_yunet_2023mar.onnx"))

# ---- SFace: data [1,3,112,112] -> fc1 [1,128]
save(h.make_graph(
    [h.make_node("GlobalAveragePool", ["data"], ["pooled"]),
     h.make_node("Flatten", ["pooled"], ["flat"]),
     h.make_node("MatMul", ["flat", "widen"], ["fc1"])],
    "sface",
    [h.make_tensor_value_info("data", T.FLOAT, [1, 3, 112, 112])],
    [h.make_tensor_value_info("fc1", T.FLOAT, [1, 128])],
    [const("widen", np.eye(3, 128, dtype=np.float32))]),
    os.path.join(here, "faces", "face_recognition_sface_2021dec.onnx"))
