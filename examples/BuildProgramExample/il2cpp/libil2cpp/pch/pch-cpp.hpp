#include "il2cpp-config.h"
