#!/usr/bin/python3
# Makes the STAND-IN for BiRefNet-lite (models/birefnet-lite/model.onnx), the background-removal model PhotoAi runs,
# whose weights can't be had here: a ReduceMean over the colour channels times 8, with BiRefNet's shapes (input
# [1,3,1024,1024], first output logits [1,1,1024,1024]). A bright pixel (above the ImageNet mean) comes out as
# subject, a dark one as background. Run with Debian's python3-onnx: /usr/bin/python3 stubs/make-birefnet.py OUT
import sys
import onnx
from onnx import helper, TensorProto

mean = helper.make_node("ReduceMean", ["input_image"], ["mean"], axes=[1], keepdims=1)
sharpen = helper.make_node("Mul", ["mean", "eight"], ["output_image"])
graph = helper.make_graph([mean, sharpen], "birefnet-stand-in",
                          [helper.make_tensor_value_info("input_image", TensorProto.FLOAT, [1, 3, 1024, 1024])],
                          [helper.make_tensor_value_info("output_image", TensorProto.FLOAT, [1, 1, 1024, 1024])],
                          [helper.make_tensor("eight", TensorProto.FLOAT, [], [8.0])])
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
model.ir_version = 7
onnx.checker.check_model(model)
onnx.save(model, sys.argv[1])
