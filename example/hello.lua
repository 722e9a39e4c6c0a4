-- The example script: a function, a loop, a table and string concatenation.
local function greet(name)
  return "Hello, " .. name .. "!"
end

print(greet("XNua"))

local squares = {}
for i = 1, 5 do
  squares[i] = i * i
end
print("squares:", squares[1], squares[2], squares[3], squares[4], squares[5])
print("math.sqrt(2) =", math.sqrt(2))
